/*
 * A WPF dialog that asks for the password of the encrypted history and, depending on its mode,
 * unlocks it, creates it, re-encrypts it with a new password, or adopts a history file the user
 * picks. The constructor wires all events and then shows either the unreachable-folder state or a
 * mode through KennAnforderung. The primary button runs KennwortAuswerten, which validates the
 * input, calls the database on a worker thread and sets DialogResult to true on success. The
 * fields zweck, nichtErreichbar and importPfad decide what both buttons do, and KennAnforderung
 * resets them together.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.Distribution;
using Zwischenablage.Daten;

namespace Zwischenablage.Oberflaeche
{
    /// <summary>
    /// Unlock asks only for the existing password, while Create and ChangePassword show the
    /// confirmation panel and enforce the length and strength rules.
    /// </summary>
    public enum KennwortZweck { Unlock, Create, ChangePassword }

    public partial class KennwortFenster : Window
    {
        /// <summary>
        /// The history every mode acts on; in import mode its Pfad is the target the chosen file is
        /// copied to.
        /// </summary>
        private readonly EncryptedHistoryDb datenbank;
        private KennwortZweck zweck;
        /// <summary>
        /// Raised only by WrongPasswordException, shared by unlock and import, and drives the
        /// growing delay before further attempts.
        /// </summary>
        private int fehlversuche;
        /// <summary>
        /// While true, the primary button means retry and the secondary button means use the
        /// default location.
        /// </summary>
        private bool nichtErreichbar;
        private bool standardortGewaehlt;
        /// <summary>
        /// Set only when the user gives up on an unreachable folder; the dialog then closes with
        /// DialogResult false, so the caller can tell this apart from a plain cancel.
        /// </summary>
        public bool StandardortGewaehlt { get => standardortGewaehlt; private set => standardortGewaehlt = value; }
        /// <summary>
        /// Non-null means import mode: the new-password checks are skipped and KennwortAuswerten
        /// adopts this file instead of acting on zweck.
        /// </summary>
        private string importPfad;

        /// <summary>
        /// Zeitpunkt des ersten Klicks auf „neu beginnen"; erst ein zweiter Klick innerhalb von sechs Sekunden räumt den Verlauf beiseite.
        /// </summary>
        private DateTime ersterNeustartKlick = DateTime.MinValue;

        public KennwortFenster(EncryptedHistoryDb d, KennwortZweck e)
        {
            datenbank = d;
            InitializeComponent();

            // The check on OriginalSource lets only clicks on the panel's own background start a
            // drag, so controls inside it keep their clicks.
            HeaderPanel.MouseLeftButtonDown += (s, ea) => { if (ea.OriginalSource == HeaderPanel) DragMove(); };
            TitleBorder.MouseLeftButtonDown += (s, ea) => DragMove();
            // Typing hides any old error; the strength meter updates only when a new password is
            // being chosen.
            PasswordInput.PasswordChanged += (s, ea) => { ErrorText.Visibility = Visibility.Collapsed; if (zweck != KennwortZweck.Unlock) Staerkeanzeige(); };
            PrimaryButton.Click += async (s, ea) => await KennwortAuswerten();
            SecondaryButton.Click += (s, ea) => { if (nichtErreichbar) { StandardortGewaehlt = true; DialogResult = false; } else AndererVerlauf(); };
            ForgotButton.Click += (s, ea) => NeuBeginnen();
            Loaded += (s, ea) => { Activate(); PasswordInput.Focus(); Keyboard.Focus(PasswordInput); };

            // ChangePassword skips the folder check. In the unreachable case zweck keeps its
            // default value Unlock, but KennwortAuswerten returns before using it.
            if (e != KennwortZweck.ChangePassword && App.IsFolderMissing(d.Pfad)) { SpeicherortNichtErreichbar(); return; }
            KennAnforderung(e);
        }

        /// <summary>
        /// Reached from the constructor, from a successful retry and after NeuBeginnen, so it also
        /// leaves import and unreachable state.
        /// </summary>
        private void KennAnforderung(KennwortZweck e)
        {
            zweck = e;
            nichtErreichbar = false;
            importPfad = null;
            PasswordInput.Visibility = Visibility.Visible;
            PathText.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Collapsed;
            // True for Create and ChangePassword, which need confirmation, hint and meter.
            var f = e != KennwortZweck.Unlock;
            SetupPanel.Visibility = f ? Visibility.Visible : Visibility.Collapsed;
            HintText.Visibility = f ? Visibility.Visible : Visibility.Collapsed;
            HintText.Text = Localizer.TranslateFormat("Neues Kennwort (mindestens {0} Zeichen)", 10);
            TitleText.Text = e switch { KennwortZweck.Create => Localizer.Translate("Verlauf einrichten"), KennwortZweck.ChangePassword => Localizer.Translate("Kennwort ändern"), _ => Localizer.Translate("Verlauf gesperrt") };
            DescriptionText.Text = e switch
            {
                KennwortZweck.Create => Localizer.Translate("Alles, was Sie kopieren, wird mit diesem Kennwort verschlüsselt. Ohne Kennwort kommt niemand an die Daten, auch Sie nicht. Bitte merken Sie es sich gut."),
                KennwortZweck.ChangePassword => Localizer.Translate("Der Verlauf wird mit dem neuen Kennwort neu verschlüsselt."),
                _ => Localizer.Translate("Kennwort eingeben, um den Verlauf zu öffnen.")
            };
            PrimaryButton.Content = e switch { KennwortZweck.Create => Localizer.Translate("Einrichten"), KennwortZweck.ChangePassword => Localizer.Translate("Ändern"), _ => Localizer.Translate("Entsperren") };
            SecondaryButton.Visibility = e != KennwortZweck.ChangePassword ? Visibility.Visible : Visibility.Collapsed;
            SecondaryButton.Content = e switch { KennwortZweck.Unlock => Localizer.Translate("Anderen Verlauf öffnen …"), _ => Localizer.Translate("Ich habe schon einen Verlauf …") };
            ForgotButton.Visibility = e == KennwortZweck.Unlock ? Visibility.Visible : Visibility.Collapsed;
            ForgotButton.Content = Localizer.Translate("Kennwort vergessen? Neu beginnen");
            PasswordInput.Clear();
            ConfirmPasswordInput.Clear();
            // With both fields just cleared this draws an empty bar, because the length is 0.
            if (f) Staerkeanzeige();
            PasswordInput.Focus();
        }

        /// <summary>Der Ordner mit dem Verlauf ist nicht erreichbar. Es gibt eine Meldung und zwei Auswege: erneut versuchen oder den Standardort verwenden.</summary>
        private void SpeicherortNichtErreichbar()
        {
            nichtErreichbar = true;
            TitleText.Text = Localizer.Translate("Speicherort nicht erreichbar");
            DescriptionText.Text = Localizer.Translate("Der Ordner mit Ihrem Verlauf ist gerade nicht erreichbar, zum Beispiel weil ein Netzlaufwerk oder USB-Stick fehlt.");
            PathText.Text = Path.GetDirectoryName(datenbank.Pfad);
            PathText.Visibility = Visibility.Visible;
            PasswordInput.Visibility = Visibility.Collapsed;
            SetupPanel.Visibility = Visibility.Collapsed;
            HintText.Visibility = Visibility.Collapsed;
            ForgotButton.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = Localizer.Translate("Erneut versuchen");
            SecondaryButton.Content = Localizer.Translate("Standardort verwenden");
            SecondaryButton.Visibility = Visibility.Visible;
        }

        /// <summary>Räumt den bisherigen Verlauf beiseite und beginnt mit einem neuen. Der alte Verlauf lässt sich nur mit dem alten Kennwort öffnen.</summary>
        private void NeuBeginnen()
        {
            // Two-click confirmation. With the start value MinValue the first click always arms. A
            // second click within six seconds, for example at 4 s, moves the history aside; one at
            // 8 s only arms again.
            if (DateTime.Now - ersterNeustartKlick > TimeSpan.FromSeconds(6))
            {
                ersterNeustartKlick = DateTime.Now;
                ForgotButton.Content = Localizer.Translate("Wirklich neu beginnen? Nochmal klicken");
                Fehler(Localizer.Translate("Der bisherige Verlauf bleibt als Sicherung im selben Ordner liegen und lässt sich später mit dem alten Kennwort wieder öffnen."));
                return;
            }
            try
            {
                // After the rename no file exists at Pfad, so Create mode sets up a fresh history
                // at the same place.
                Verschieben(datenbank.Pfad);
                KennAnforderung(KennwortZweck.Create);
            }
            catch (Exception ex)
            {
                Logger.LogError("NeuBeginnen", ex);
                Fehler(Localizer.TranslateFormat("Das ist leider nicht gelungen: {0}", ex.Message));
            }
        }

        /// <summary>Prüft die Eingabe und richtet dann je nach Zweck den Verlauf ein, ändert das Kennwort, entsperrt ihn oder übernimmt die gewählte Verlaufsdatei.</summary>
        private async Task KennwortAuswerten()
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // Retry: if the folder is back, the mode depends on whether a history file already
            // exists there.
            if (nichtErreichbar) { if (App.IsFolderMissing(datenbank.Pfad)) Fehler(Localizer.Translate("Der Ordner ist noch immer nicht erreichbar.")); else KennAnforderung(datenbank.Existiert ? KennwortZweck.Unlock : KennwortZweck.Create); return; }
            var d = PasswordInput.Password;
            // Length, strength and confirmation apply only when a new password is set; unlock and
            // import just need some input.
            if (zweck != KennwortZweck.Unlock && importPfad == null)
            {
                if (d.Length < 10) { Fehler(Localizer.TranslateFormat("Das Kennwort braucht mindestens {0} Zeichen.", 10)); return; }
                if (EstimateStrength(d) < 2) { Fehler(Localizer.Translate("Das Kennwort ist zu leicht zu erraten.")); return; }
                if (d != ConfirmPasswordInput.Password) { Fehler(Localizer.Translate("Die beiden Eingaben stimmen nicht überein.")); return; }
            }
            else if (d.Length == 0) return;

            // Disabled so a second click cannot start another attempt while the worker runs; the
            // finally block restores the button.
            PrimaryButton.IsEnabled = false;
            var ältererText = PrimaryButton.Content;
            PrimaryButton.Content = Localizer.Translate("Einen Moment …");
            try
            {
                if (importPfad != null)
                {
                    // Nach mehr als zwei Fehleingaben wartet jeder weitere Versuch länger
                    if (fehlversuche > 2) await Task.Delay(Math.Min(10, fehlversuche) * 1000);
                    // The file work and unlocking run off the UI thread so the window stays
                    // responsive.
                    await Task.Run(() => VerlaufUebernehmen(d));
                }
                else if (zweck == KennwortZweck.Create)
                    await Task.Run(() => datenbank.CreateEncrypted(d));
                else if (zweck == KennwortZweck.ChangePassword)
                    await Task.Run(() => datenbank.ChangePassword(d));
                else
                {
                    if (fehlversuche > 2) await Task.Delay(Math.Min(10, fehlversuche) * 1000);
                    await Task.Run(() => datenbank.Unlock(d));
                }
                DialogResult = true;
            }
            catch (DatabaseBusyException)
            {
                Fehler(Localizer.Translate("Dieser Verlauf ist gerade woanders geöffnet: auf einem anderen PC, in einem anderen Benutzerkonto oder in einem zweiten Clipstead. Bitte Clipstead dort beenden und erneut versuchen."));
            }
            catch (WrongPasswordException)
            {
                // The field is cleared so the next attempt starts empty.
                fehlversuche++;
                Fehler(Localizer.Translate("Das Kennwort stimmt nicht."));
                PasswordInput.Clear();
                PasswordInput.Focus();
            }
            catch (Exception ex)
            {
                Logger.LogError("Kennwort", ex);
                // A missing file shows its name; any other error shows its message and is logged.
                Fehler(ex is FileNotFoundException f1 ? Localizer.TranslateFormat("Die Datei ist nicht mehr da: {0}", f1.FileName ?? "") : Localizer.TranslateFormat("Das ist leider nicht gelungen: {0}", ex.Message));
            }
            finally
            {
                PrimaryButton.IsEnabled = true;
                PrimaryButton.Content = ältererText;
            }
        }

        /// <summary>Prüft das Kennwort an der gewählten Verlaufsdatei, kopiert sie samt -wal und -shm an den Speicherort des Verlaufs und entsperrt sie dort.</summary>
        private void VerlaufUebernehmen(string d)
        {
            // A separate instance is unlocked first, so a wrong password throws before anything at
            // the target is touched; the using block disposes it.
            using (var e = new EncryptedHistoryDb(importPfad))
                e.Unlock(d);
            var f = datenbank.Pfad;
            // If the user picked the history already in place (same full path, ignoring case),
            // nothing is copied and only the unlock below runs.
            if (!string.Equals(Path.GetFullPath(importPfad), Path.GetFullPath(f), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // An existing history at the target is kept as a timestamped backup. Sidecar files
                // still left behind are deleted so they cannot be paired with the copied main
                // file.
                Verschieben(f);
                foreach (string g in new[] { "-wal", "-shm" })
                    if (File.Exists(f + g)) File.Delete(f + g);
                File.Copy(importPfad, f, true);
                foreach (string g in new[] { "-wal", "-shm" })
                    if (File.Exists(importPfad + g)) File.Copy(importPfad + g, f + g, true);
            }
            // Unlocking the target with the same password makes the adopted copy the open history.
            datenbank.Unlock(d);
        }

        private void Fehler(string d)
        {
            ErrorText.Text = d;
            ErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Lets the user pick a .db file. Only a file the database class reports as existing
        /// switches the dialog into import mode; otherwise an error shows and the mode stays as it
        /// was.
        /// </summary>
        private void AndererVerlauf()
        {
            var d = new Microsoft.Win32.OpenFileDialog
            {
                Title = Localizer.Translate("Vorhandene Verlaufsdatei wählen"),
                Filter = Localizer.Translate("Verlaufsdatei") + " (Clipboard.db)|*.db|" + Localizer.Translate("Alle Dateien") + " (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (d.ShowDialog(this) != true) return;
            var e = new EncryptedHistoryDb(d.FileName);
            if (!e.Existiert) { Fehler(Localizer.Translate("Das ist keine Verlaufsdatei von Clipstead.")); return; }
            importPfad = d.FileName;
            SetupPanel.Visibility = Visibility.Collapsed;
            HintText.Visibility = Visibility.Collapsed;
            TitleText.Text = Localizer.Translate("Verlauf übernehmen");
            DescriptionText.Text = Localizer.Translate("Kennwort dieses Verlaufs eingeben. Er wird danach an den richtigen Ort kopiert.");
            PathText.Text = d.FileName;
            PathText.Visibility = Visibility.Visible;
            PrimaryButton.Content = Localizer.Translate("Verlauf öffnen");
            SecondaryButton.Content = Localizer.Translate("Andere Datei wählen …");
            ErrorText.Visibility = Visibility.Collapsed;
            PasswordInput.Clear();
            PasswordInput.Focus();
        }

        /// <summary>Benennt eine vorhandene Verlaufsdatei samt -wal und -shm mit einem Zeitstempel im Namen um, damit sie als Sicherung im selben Ordner liegen bleibt.</summary>
        private static void Verschieben(string d)
        {
            if (!File.Exists(d)) return;
            // The backup name uses a timestamp down to the second, and each sidecar keeps its
            // suffix after that name, so the three files still belong together.
            var e = Path.Combine(Path.GetDirectoryName(d), "Clipboard-alt-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".db");
            foreach (string g in new[] { "", "-wal", "-shm" })
                if (File.Exists(d + g)) File.Move(d + g, e + g);
        }

        /// <summary>Stärke des Kennworts von null bis vier</summary>
        public static int EstimateStrength(string d)
        {
            // The score comes from estimated bits: the length times log2 of an alphabet size
            // chosen by how many character classes appear. One class counts 26 characters, two 52,
            // three 62, and four or zero count 90.
            if (d.Length == 0) return 0;
            int e = new[] { d.Any(char.IsLower), d.Any(char.IsUpper), d.Any(char.IsDigit), d.Any(c => !char.IsLetterOrDigit(c)) }.Count(b => b);
            // For example, "abcdefghij" gives 10 × 4.70 = 47.0 bits and score 2, and "Abcdefgh1!"
            // gives 10 × 6.49 = 64.9 bits, also 2.
            double f = d.Length * Math.Log2(Math.Max(10, e == 1 ? 26 : e == 2 ? 52 : e == 3 ? 62 : 90));
            // For example, sixteen "a" give 16 × 4.70 = 75.2 bits, divided by 3 that is 25.1, so
            // score 1.
            if (d.Distinct().Count() <= 3) f /= 3; //„aaaaaaaaaaaaaaaa"
            return f < 45 ? 1 : f < 65 ? 2 : f < 85 ? 3 : 4;
        }

        private void Staerkeanzeige()
        {
            string d = PasswordInput.Password;
            // Below ten characters the meter shows 0 when empty and 1 otherwise, matching the
            // length rule in KennwortAuswerten.
            int e = d.Length < 10 ? Math.Min(1, d.Length) : EstimateStrength(d);
            // The bar fills e quarters of the input width. 328 is used until layout has given the
            // input a width.
            StrengthBar.Width = (PasswordInput.ActualWidth > 0 ? PasswordInput.ActualWidth : 328) * e / 4;
            // Scores 3 and 4 use the resource "Gut", 2 uses "Akzent", and 0 or 1 use "Gefahr".
            StrengthBar.Background = (System.Windows.Media.Brush)FindResource(e >= 3 ? "Gut" : e == 2 ? "Akzent" : "Gefahr");
            StrengthText.Text = d.Length == 0 ? " " : d.Length < 10 ? Localizer.TranslateFormat("Noch {0} Zeichen", 10 - d.Length) :
                e switch { 1 => Localizer.Translate("Schwach – länger machen oder Zahlen und Zeichen mischen"), 2 => Localizer.Translate("Mittel"), 3 => Localizer.Translate("Stark"), _ => Localizer.Translate("Sehr stark") };
        }
    }
}
