/*
 * Starts the app: it creates the data folder, applies the saved language and starts clipboard
 * monitoring before the password dialog unlocks the encrypted history, so copies made meanwhile
 * are kept and written once the vault is available. Only after a successful unlock does it load
 * license and settings, build the panel, register the two global shortcuts and add the tray icon.
 * The other windows reach the shared vault, settings, monitor and remembered target window through
 * this App instance. Its copy, save and balloon helpers all route through the monitor and the tray
 * icon.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using ClipboardApp;
using Zwischenablage.Daten;
using Zwischenablage.Oberflaeche;
using ClipboardMonitor = App.Distribution.ClipboardMonitor;
using Localizer = App.Distribution.Localizer;

namespace Zwischenablage;

/// <summary>
/// Der Start: öffnet den Verlauf, setzt Leiste, Tastenkürzel und das Symbol im Infobereich in Gang
/// und hält bereit, was die Fenster gemeinsam brauchen.
/// </summary>
public partial class App : Application
{
    /// <summary>Kennung der Druck-Taste (Bildschirmfoto); Alt+V hat <see cref="HotkeyManager.HotkeyId"/>.</summary>
    private const int FotoKennung = HotkeyManager.HotkeyId + 1;
    private const uint TasteV = 0x56, TasteDruck = 0x2C;

    /// <summary>Ordner des Verlaufs: %LocalAppData%\Clipstead.</summary>
    public static string Basisordner { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clipstead");

    /// <summary>Die eine Verbindung ins Netz, für den Lizenzserver.</summary>
    public static HttpClient Netz { get; } = new();

    /// <summary>
    /// Null until the password dialog succeeds; the monitor reads it through a lambda on each use,
    /// so it sees the vault as soon as OnStartup assigns it.
    /// </summary>
    public EncryptedHistoryDb? Tresor { get; private set; }
    /// <summary>
    /// Assigned in OnStartup only after unlocking; reading it earlier, or after a cancelled start,
    /// yields null despite the non-nullable type.
    /// </summary>
    public Settings2 Einstellungen { get; private set; } = null!;
    public ClipboardMonitor Ablage { get; private set; } = null!;

    /// <summary>Das Fenster, das vor der Leiste den Fokus hatte; dorthin wird eingefügt.</summary>
    public nint LetztesFremdesFenster { get; private set; }

    /// <summary>
    /// Screenshot settings handed to every capture overlay; kept apart from Einstellungen, though
    /// both are built from the same vault.
    /// </summary>
    private Settings fotoEinstellungen = null!;
    private Leiste leiste = null!;
    private HotkeyManager tasten = null!;
    private System.Windows.Forms.NotifyIcon symbol = null!;

    /// <summary>Ob der Ordner fehlt, in dem die Datei liegt (etwa ein Netzlaufwerk oder USB-Stick).</summary>
    public static bool IsFolderMissing(string pfad) => !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(pfad)));

    /// <summary>Translator und Localizer zeigen die gespeicherte Sprache.</summary>
    public static void SpracheUebernehmen()
    {
        Translator.ApplySavedLanguage();
        // Localizer only gets English or German: whenever Translator does not report English,
        // German is applied.
        Localizer.ApplyLanguage(Translator.Englisch ? Localizer.LanguageEnglish : Localizer.LanguageGerman);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Needed before the database path below is used; it does nothing if the folder already
        // exists.
        Directory.CreateDirectory(Basisordner);
        SpracheUebernehmen();
        // Was kopiert wird, solange das Kennwort-Fenster offen ist, wartet im HistoryStore.
        Ablage = new ClipboardMonitor { Tresor = () => Tresor };
        var tresor = new EncryptedHistoryDb(Path.Combine(Basisordner, "Clipboard.db"));
        // An existing database file is unlocked and a missing one is created; any result other
        // than true, including just closing the dialog, ends the app.
        if (new KennwortFenster(tresor, tresor.Existiert ? KennwortZweck.Unlock : KennwortZweck.Create).ShowDialog() != true)
        {
            // The monitor is already running at this point, so it is disposed before shutting
            // down.
            Ablage.Dispose();
            Shutdown();
            return;
        }
        Tresor = tresor;
        // Now that the vault is set, the entries collected while the dialog was open are handed
        // over to it.
        HistoryStore.Nachtragen(tresor);
        LicenseManager.Initialize(tresor);
        // The check is not awaited, so startup and the panel do not wait for the network.
        _ = LicenseManager.CheckLicenseAsync(Netz);
        Einstellungen = new Settings2(tresor);
        fotoEinstellungen = new Settings(tresor);

        leiste = new Leiste(this);
        leiste.PrimeWindow();
        // Each saved clipboard entry refreshes the panel, passing on the id and flag that the
        // monitor reports.
        Ablage.Gespeichert += (id, neu) => leiste.RefreshEntries(id, neu);

        tasten = new HotkeyManager();
        tasten.Gedrueckt += TasteGedrueckt;
        // A shortcut already taken by another program is only logged; the app keeps running
        // without it.
        Anmelden(HotkeyManager.HotkeyId, HotkeyManager.ModifierAlt, TasteV, "Alt+V");
        Anmelden(FotoKennung, 0, TasteDruck, "Druck");

        // Must come before the balloon below, because ShowBalloon uses the tray icon.
        SymbolAnlegen();
        ShowBalloon(Translator.Translate("Clipstead läuft"),
            Translator.FormatText("{0} öffnet den Verlauf, {1} macht ein Bildschirmfoto.", "Alt + V", Translator.Translate("Druck")));
    }

    private void Anmelden(int kennung, uint zusatz, uint taste, string name)
    {
        if (!tasten.Register(kennung, zusatz, taste))
        {
            Logger.LogError("Kuerzel", new InvalidOperationException(name + " ist schon an ein anderes Programm vergeben."));
        }
    }

    private void TasteGedrueckt(int kennung)
    {
        if (kennung == FotoKennung)
        {
            Bildschirmfoto();
        }
        else if (kennung == HotkeyManager.HotkeyId)
        {
            // A second Alt+V while the panel is visible only resets the filter and keeps the
            // window that was remembered when the panel opened.
            if (leiste.IsVisible)
            {
                leiste.SelectDefaultFilter();
                return;
            }
            // Read before the panel opens, so it holds the window that was in front beforehand,
            // which becomes the paste target.
            LetztesFremdesFenster = NativeMethods.GetForegroundWindow();
            leiste.OpenPanel(LetztesFremdesFenster, Stopwatch.StartNew());
        }
    }

    private void Bildschirmfoto()
    {
        // Started before the capture, so the time the overlay receives includes the capture
        // itself.
        var uhr = Stopwatch.StartNew();
        var (bild, rahmen) = ScreenCapture.CaptureScreen();
        new CaptureOverlay(this, fotoEinstellungen, bild, rahmen, uhr).Show();
    }

    private void SymbolAnlegen()
    {
        var menue = new System.Windows.Forms.ContextMenuStrip();
        // Opening from the tray reuses the last remembered window instead of reading the
        // foreground window, and passes no stopwatch.
        menue.Items.Add(Translator.Translate("Verlauf öffnen"), null, (_, _) => leiste.OpenPanel(LetztesFremdesFenster));
        menue.Items.Add(Translator.Translate("Bildschirmfoto"), null, (_, _) => Bildschirmfoto());
        var pause = new System.Windows.Forms.ToolStripMenuItem(Translator.Translate("Mitschreiben pausieren")) { CheckOnClick = true };
        // CheckOnClick flips the check on each click, and the monitor's pause flag follows it.
        pause.CheckedChanged += (_, _) => Ablage.Pausiert = pause.Checked;
        menue.Items.Add(pause);
        menue.Items.Add(Translator.Translate("Einstellungen"), null, (_, _) => ShowSettingsWindow());
        menue.Items.Add(Translator.Translate("Beenden"), null, (_, _) => Beenden());
        symbol = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Clipstead",
            ContextMenuStrip = menue,
            Visible = true,
        };
    }

    private void Beenden()
    {
        // Shortcuts and monitor are released before the vault is closed, and the tray icon is
        // removed before Shutdown.
        tasten.Dispose();
        Ablage.Dispose();
        Tresor?.Dispose();
        symbol.Dispose();
        Shutdown();
    }

    /// <summary>Nach dem Löschen in der Leiste ist nichts weiter zu tun.</summary>
    public void DoNothing()
    {
    }

    public void ShowSettingsWindow()
    {
        // Marks the panel as busy while the modal dialog is open; finally resets the flag even if
        // the dialog throws.
        leiste.DialogOffen = true;
        try
        {
            // The dialog is owned by the panel only when the panel is visible; otherwise it has no
            // owner.
            new EinstellungenFenster(this) { Owner = leiste.IsVisible ? leiste : null }.ShowDialog();
        }
        finally
        {
            leiste.DialogOffen = false;
        }
    }

    /// <summary>
    /// Shown for 3000 ms without an icon; for example, a title with an empty text shows an empty
    /// title and the title as the text.
    /// </summary>
    public void ShowBalloon(string titel, string text)
    {
        // Windows Forms nimmt keinen leeren Text: dann steht der Titel allein.
        symbol.ShowBalloonTip(3000, text.Length > 0 ? titel : "", text.Length > 0 ? text : titel, System.Windows.Forms.ToolTipIcon.None);
    }

    public void CopyColorText(string hex, Settings settings)
    {
        // The hex string goes to the clipboard, and into the history only as InVerlauf allows; the
        // balloon repeats the copied value.
        Ablage.WriteToClipboard(new ClipboardPayload { Text = hex }, false, settings.InVerlauf);
        if (settings.MeldungGespeichert) ShowBalloon(Translator.Translate("Farbe kopiert"), hex);
    }

    public void CopyImageToClipboard(BitmapSource bild, Settings settings)
    {
        // Mit InVerlauf wird die eigene Belegung nicht übergangen und landet so im Verlauf.
        Ablage.WriteToClipboard(new ClipboardPayload { Png = ImageUtilities.EncodePng(bild) }, false, settings.InVerlauf);
        // With a fixed folder the file is saved straight away; otherwise the save dialog asks for
        // the path.
        if (settings.NachKopierenSpeichern) SaveImageToFile(bild, settings, !settings.OrdnerFest);
        if (settings.MeldungGespeichert)
        {
            ShowBalloon(Translator.Translate("Bildschirmfoto kopiert"),
                Translator.FormatText("{0} × {1} liegt in der Zwischenablage.", bild.PixelWidth, bild.PixelHeight));
        }
    }

    public void SaveImageToFile(BitmapSource bild, Settings settings, bool fragen)
    {
        // The default path is the save folder plus a name formatted from the current time and the
        // configured extension.
        var name = settings.FormatFileName(DateTime.Now);
        var pfad = Path.Combine(settings.Speicherordner, name + settings.Endung);
        if (fragen)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Translator.Translate("PNG-Bild|*.png|JPG-Bild|*.jpg"),
                FilterIndex = settings.Endung == ".jpg" ? 2 : 1,
                FileName = name,
                InitialDirectory = settings.Speicherordner,
            };
            // Cancelling the dialog writes nothing and shows no message.
            if (dialog.ShowDialog() != true) return;
            pfad = dialog.FileName;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            // The encoder follows the final path, not settings.Endung: a name typed as bild.JPG in
            // the dialog is saved as JPEG, while bild.jpeg or any other extension gets PNG.
            BitmapEncoder kodierer = Path.GetExtension(pfad).Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                ? new JpegBitmapEncoder { QualityLevel = settings.JpegQualitaet }
                : new PngBitmapEncoder();
            kodierer.Frames.Add(BitmapFrame.Create(bild));
            // The using block closes the file before its path is copied or announced.
            using (var datei = File.Create(pfad)) kodierer.Save(datei);
            // The path is copied without the InVerlauf argument that the image copies pass.
            if (settings.PfadNachSpeichernKopieren) Ablage.WriteToClipboard(new ClipboardPayload { Text = pfad }, false);
            if (settings.MeldungGespeichert) ShowBalloon(Translator.Translate("Bildschirmfoto gespeichert"), pfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the four exception types above are caught; they are logged and shown in a
            // balloon, and others propagate to the caller.
            Logger.LogError("Speichern", ex);
            ShowBalloon(Translator.Translate("Speichern fehlgeschlagen"), ex.Message);
        }
    }

    /// <summary>Legt das Bild als PNG in den temporären Ordner und bietet „Öffnen mit“ an.</summary>
    public void OpenScreenshotInViewer(BitmapSource bild)
    {
        try
        {
            // The name has one-second resolution, so two screenshots opened within the same second
            // share one file and the later one overwrites the earlier.
            var datei = Path.Combine(Path.GetTempPath(), $"{Translator.Translate("Bildschirmfoto")}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png");
            File.WriteAllBytes(datei, ImageUtilities.EncodePng(bild));
            // The openas verb lets the shell offer a choice of program instead of opening the
            // default viewer.
            Process.Start(new ProcessStartInfo(datei) { UseShellExecute = true, Verb = "openas" });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Failures here are only logged; no balloon is shown.
            Logger.LogError("Oeffnen", ex);
        }
    }
}
