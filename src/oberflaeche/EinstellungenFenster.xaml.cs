/*
 * Fills the settings window's controls from the current language, panel position and license
 * state, then wires each control to save or act on change. The handlers are attached only after
 * the initial selections, so setting those selections here neither saves anything nor reapplies
 * the language.
 */
using System.Diagnostics;
using System.Windows;
using ClipboardApp;
using Zwischenablage.Daten;

namespace Zwischenablage.Oberflaeche;

/// <summary>Die Einstellungen: Sprache, wo die Leiste erscheint, Kennwort ändern und die Lizenz.</summary>
public partial class EinstellungenFenster : Window
{
    /// <summary>Die Sprachen in der Reihenfolge der Auswahl.</summary>
    private static readonly string[] Sprachen = [Translator.LanguageGerman, Translator.LanguageEnglish, Translator.LanguageAuto];

    public EinstellungenFenster(App app)
    {
        var einstellungen = app.Einstellungen;
        InitializeComponent();
        // The index into Sprachen must match the order of the combo box items; a language not in
        // the array gives -1 and leaves nothing selected.
        SprachAuswahl.SelectedIndex = Array.IndexOf(Sprachen, Translator.SelectedLanguage);
        PositionAuswahl.SelectedIndex = (int)einstellungen.Position;
        LizenzText.Text = Lizenzstand();

        SprachAuswahl.SelectionChanged += (_, _) =>
        {
            Translator.SaveLanguage(Sprachen[SprachAuswahl.SelectedIndex]);
            App.SpracheUebernehmen();
        };
        // The selected index is cast straight to Position, so the item order must follow the
        // enum's values.
        PositionAuswahl.SelectionChanged += (_, _) => einstellungen.Position = (Position)PositionAuswahl.SelectedIndex;
        KennwortButton.Click += (_, _) =>
        {
            if (new KennwortFenster(app.Tresor!, KennwortZweck.ChangePassword) { Owner = this }.ShowDialog() == true)
            {
                KennwortText.Text = Translator.Translate("Kennwort geändert.");
            }
        };
        FreischaltenButton.Click += async (_, _) =>
        {
            // The button stays disabled while the key is checked, so it cannot be submitted twice;
            // a null result clears the message.
            FreischaltenButton.IsEnabled = false;
            MeldungText.Text = Translator.Translate("Wird geprüft …");
            MeldungText.Text = await LicenseManager.ActivateKeyAsync(App.Netz, SchluesselFeld.Text) ?? "";
            LizenzText.Text = Lizenzstand();
            FreischaltenButton.IsEnabled = true;
        };
        KaufenButton.Click += (_, _) => Process.Start(new ProcessStartInfo(LicenseManager.KaufAdresse) { UseShellExecute = true });
    }

    /// <summary>
    /// Without an expiry date, the Plus text shows the default DateTime, formatted as 01.01.0001.
    /// </summary>
    private static string Lizenzstand() => LicenseManager.Plus
        ? Translator.FormatText("Clipstead Plus ist freigeschaltet. Die Freischaltung erneuert sich automatisch, solange dieser PC gelegentlich online ist (aktuell bis {0:dd.MM.yyyy}).", LicenseManager.GueltigBis.GetValueOrDefault())
        : Translator.FormatText("Kostenlose Fassung: Der ganze Verlauf wird gespeichert, einfügen lassen sich die neuesten {0}. Markieren im Bildschirmfoto gibt es nur in Plus.", LicenseManager.DemoGrenze);
}
