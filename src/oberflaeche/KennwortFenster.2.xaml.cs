using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ClipboardApp;


namespace Zwischenablage.Oberflaeche;

/// <summary>
/// Eingabe eines Kennworts, um den verschlüsselten Verlauf zu öffnen
/// (<see cref="KennwortZweck.Unlock"/>), ihn einzurichten oder das
/// Kennwort zu ändern. Nach mehr als zwei Fehlversuchen beim Öffnen
/// wartet jeder weitere Versuch länger (<see cref="fehlversuche"/>).
/// </summary>
public partial class KennwortFenster : Window
{
    private const int MindestLaenge = 10;

    private readonly EncryptedHistoryDb verlauf;
    private readonly KennwortZweck modus;
    /// <summary>
    /// Anzahl der gescheiterten Versuche beim Öffnen.
    /// </summary>
    private int fehlversuche;

    public KennwortFenster(EncryptedHistoryDb daten, KennwortZweck zweck)
    {
        verlauf = daten;
        modus = zweck;
        InitializeComponent();
        titleBar.MouseLeftButtonDown += (s, e) =>
        {
            if (e.OriginalSource == titleBar) DragMove();
        };
        NoticeText.Visibility = Visibility.Collapsed;
        if (zweck != KennwortZweck.Unlock)
        {
            newPasswordPanel.Visibility = Visibility.Visible;
            NewPasswordLabel.Visibility = Visibility.Visible;
            NewPasswordLabel.Text = Translator.FormatText("Neues Kennwort (mindestens {0} Zeichen)",
                new object[] { MindestLaenge });
            HeadingText.Text = zweck == KennwortZweck.Create
                ? Translator.Translate("Verlauf einrichten") : Translator.Translate("Kennwort ändern");
            DescriptionText.Text = zweck == KennwortZweck.Create
                ? Translator.Translate("Alles, was Sie kopieren, wird mit diesem Kennwort verschlüsselt. " +
                           "Ohne Kennwort kommt niemand an die Daten, auch Sie nicht. " +
                           "Bitte merken Sie es sich gut.")
                : Translator.Translate("Der Verlauf wird mit dem neuen Kennwort neu verschlüsselt.");
            confirmButton.Content = zweck == KennwortZweck.Create ? Translator.Translate("Einrichten") : Translator.Translate("Ändern");
            passwordBox.PasswordChanged += (s, e) => AnzeigeAktualisieren();
            AnzeigeAktualisieren();
        }
        confirmButton.Click += async (s, e) => await LosAsync();
        // Bei jeder Eingabe verschwindet der letzte Hinweis
        passwordBox.PasswordChanged += (s, e) => { errorText.Visibility = Visibility.Collapsed; };
        Loaded += (s, e) => { Activate(); passwordBox.Focus(); Keyboard.Focus(passwordBox); };
    }

    // ---- Stärkeanzeige --------------------------------------------------

    /// <summary>
    /// Schätzt die Stärke eines Kennworts auf einer Stufe von 0 bis 4,
    /// aus der Länge und den vorkommenden Zeichenklassen. Besteht das
    /// Kennwort aus höchstens drei verschiedenen Zeichen, zählt nur ein
    /// Drittel der Bits.
    /// </summary>
    public static int EstimatePasswordStrength(string kennwort)
    {
        if (kennwort.Length == 0) { return 0; }
        var klassen = new[]
        {
            kennwort.Any(char.IsLower), kennwort.Any(char.IsUpper),
            kennwort.Any(char.IsDigit), kennwort.Any(z => !char.IsLetterOrDigit(z)),
        }.Count(x => x);
        var vorrat = klassen switch { 1 => 26, 2 => 52, 3 => 62, _ => 90 };
        var bits = kennwort.Length * Math.Log2(Math.Max(10, vorrat));
        if (kennwort.Distinct().Count() <= 3) { bits /= 3; }
        return bits switch { < 45 => 1, < 65 => 2, < 85 => 3, _ => 4 };
    }

    private void AnzeigeAktualisieren()
    {
        var kennwort = passwordBox.Password;
        var staerke = kennwort.Length < MindestLaenge
            ? Math.Min(1, kennwort.Length) : EstimatePasswordStrength(kennwort);
        strengthBar.Width = (ActualWidth > 0 ? ActualWidth - 66 : 334) * staerke / 4;
        strengthBar.Background = (System.Windows.Media.Brush)FindResource(
            staerke >= 3 ? "Gut" : staerke == 2 ? "Akzent" : "Gefahr");
        strengthText.Text = kennwort.Length == 0 ? " "
            : kennwort.Length < MindestLaenge
                ? Translator.FormatText("Noch {0} Zeichen", new object[] { MindestLaenge - kennwort.Length })
                : staerke switch
                {
                    1 => Translator.Translate("Schwach – länger machen oder Zahlen und Zeichen mischen"),
                    2 => Translator.Translate("Mittel"),
                    3 => Translator.Translate("Stark"),
                    _ => Translator.Translate("Sehr stark"),
                };
    }

    private void Zeige(string text)
    {
        errorText.Text = text;
        errorText.Visibility = Visibility.Visible;
    }

    private async Task LosAsync()
    {
        errorText.Visibility = Visibility.Collapsed;
        var altes = passwordBox.Password;
        if (modus != KennwortZweck.Unlock)
        {
            if (altes.Length < MindestLaenge)
            {
                Zeige(Translator.FormatText("Das Kennwort braucht mindestens {0} Zeichen.",
                    new object[] { MindestLaenge }));
                return;
            }
            if (EstimatePasswordStrength(altes) < 2)
            {
                Zeige(Translator.Translate("Das Kennwort ist zu leicht zu erraten."));
                return;
            }
            if (altes != confirmPasswordBox.Password)
            {
                Zeige(Translator.Translate("Die beiden Eingaben stimmen nicht überein."));
                return;
            }
        }
        else if (altes.Length == 0)
        {
            return;
        }
        confirmButton.IsEnabled = false;
        var alterInhalt = confirmButton.Content;
        confirmButton.Content = Translator.Translate("Einen Moment …");
        try
        {
            switch (modus)
            {
                case KennwortZweck.Create:
                    await Task.Run(() => verlauf.Create(altes));
                    break;
                case KennwortZweck.Change:
                    await Task.Run(() => verlauf.ChangePassword(altes));
                    break;
                default:
                    // Je Fehlversuch wird es zäher, mit einem schwachen
                    // Kennwort ist ein Rate-Lauf sonst nicht aufzuhalten.
                    if (fehlversuche > 2) { await Task.Delay(Math.Min(10, fehlversuche) * 1000); }
                    await Task.Run(() => verlauf.Open2(altes));
                    break;
            }
            DialogResult = true;
        }
        catch (ClipboardException)
        {
            fehlversuche++;
            Zeige(Translator.Translate("Das Kennwort stimmt nicht."));
            passwordBox.Clear();
            passwordBox.Focus();
        }
        catch (Exception ex)
        {
            Logger.LogError("Kennwort", ex);
            Zeige(Translator.FormatText("Das ist leider nicht gelungen: {0}", new object[] { ex.Message }));
        }
        finally
        {
            confirmButton.IsEnabled = true;
            confirmButton.Content = alterInhalt;
        }
    }
}
