using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ClipboardApp;
using Zwischenablage.Daten;

namespace App.Distribution;

/// <summary>Beobachtet die Zwischenablage, legt neue Inhalte als Eintraege ab und schreibt gewaehlte Eintraege zurueck. Inhalte, die als ausgeschlossen markiert sind, und die eigenen Belegungen werden nicht erfasst.</summary>
public sealed class ClipboardMonitor : IDisposable
{
    /// <summary>Die groesste erfasste Textlaenge in Zeichen.</summary>
    private const int GrenzeErfassung = 20_000_000;

    /// <summary>Die Fenstermeldung WM_CLIPBOARDUPDATE.</summary>
    private const int Ablagemeldung = 0x031D;

    /// <summary>Die Standardformate CF_DIB, CF_UNICODETEXT und CF_HDROP.</summary>
    private const uint FormatBild = 8, FormatText = 13, FormatDateien = 15;

    /// <summary>GMEM_MOVEABLE fuer GlobalAlloc.</summary>
    private const uint Beweglich = 2;

    /// <summary>Die Kopfgroessen von BITMAPINFOHEADER und DROPFILES.</summary>
    private const int Bildkopfgroesse = 40, Dateigrundgroesse = 20;

    /// <summary>Die unsichtbare Empfangs- und Rufstation fuer die Ablagemeldung.</summary>
    private readonly HwndSource _fenster;

    /// <summary>Die registrierten Formate zum Ausschluss und fuer PNG.</summary>
    private readonly uint _ausgeschlossen, _ignorieren, _verlaufErlaubt, _png;

    /// <summary>Die Sequenznummer nach unserer letzten eigenen Belegung, damit sie nicht erneut erfasst wird.</summary>
    private uint _belegung;

    /// <summary>Liefert die Datenbank, oder null, solange keine offen ist.</summary>
    public Func<EncryptedHistoryDb?> Tresor { get; init; } = () => null;

    /// <summary>Meldet einen abgelegten Eintrag mit seiner Nummer und dem Hinweis der Datenbank.</summary>
    public event Action<long, bool>? Gespeichert;

    /// <summary>Haelt das Erfassen an.</summary>
    public bool Pausiert { get; set; }

    public ClipboardMonitor() {
        // The parent -3 is HWND_MESSAGE, so this is a message-only window. It is never shown but
        // can still receive WM_CLIPBOARDUPDATE and own the clipboard.
        _fenster = new HwndSource(new HwndSourceParameters("ZwischenablageHorcher") { ParentWindow = new nint(-3) });
        _fenster.AddHook(Rufe);
        _ausgeschlossen = NativeMethods.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
        _ignorieren = NativeMethods.RegisterClipboardFormat("Clipboard Viewer Ignore");
        _verlaufErlaubt = NativeMethods.RegisterClipboardFormat("CanIncludeInClipboardHistory");
        _png = NativeMethods.RegisterClipboardFormat("PNG");
        // This listener is registered last, so the registered format ids are set before the first
        // update message can arrive.
        NativeMethods.AddClipboardFormatListener(_fenster.Handle);
    }

    /// <summary>Trennt die Ablagemeldung ab.</summary>
    public void Dispose() {
        // The listener is removed before the window is destroyed, because the handle is still
        // needed to unregister.
        NativeMethods.RemoveClipboardFormatListener(_fenster.Handle);
        _fenster.Dispose();
    }

    /// <summary>Empfaengt die Meldung ueber eine geaenderte Zwischenablage und stoesst das Erfassen an, wenn die Aenderung nicht von uns kommt.</summary>
    private nint Rufe(nint h, int nachricht, nint wparam, nint lparam, ref bool erledigt) {
        if (nachricht != Ablagemeldung) {
            return nint.Zero;
        }
        erledigt = true;
        // A write made by WriteToClipboard stores its sequence number in _belegung. An update
        // carrying that number is our own and is not captured again.
        if (!Pausiert && NativeMethods.GetClipboardSequenceNumber() != _belegung) {
            // Background priority posts the capture after this message returns. The copying
            // program gets to finish before we open the clipboard.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Erfassen));
        }
        return nint.Zero;
    }

    /// <summary>Prueft, ob der Inhalt von der Erfassung ausgeschlossen ist.</summary>
    /// <returns>true, wenn der Inhalt nicht erfasst werden soll.</returns>
    private bool Ausgeschlossen() {
        // Either marker format excludes the content outright, whatever its data holds.
        if (NativeMethods.IsClipboardFormatAvailable(_ausgeschlossen) || NativeMethods.IsClipboardFormatAvailable(_ignorieren)) {
            return true;
        }
        if (!NativeMethods.IsClipboardFormatAvailable(_verlaufErlaubt)) {
            return false;
        }
        // If the clipboard cannot be opened to read the flag, the content counts as excluded
        // rather than risking a capture.
        if (!NativeMethods.OpenClipboard(nint.Zero)) {
            return true;
        }
        try {
            nint daten = NativeMethods.GetClipboardData(_verlaufErlaubt);
            nint zeiger = NativeMethods.GlobalLock(daten);
            if (zeiger == nint.Zero) {
                return false;
            }
            try {
                // CanIncludeInClipboardHistory holds a DWORD. Zero means "keep out of history",
                // any other value allows it. If the data cannot be locked, the content is not
                // treated as excluded.
                return Marshal.ReadInt32(zeiger) == 0;
            } finally {
                NativeMethods.GlobalUnlock(daten);
            }
        } finally {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>Der Name des Programms, das die Zwischenablage belegt hat, sonst des Vordergrundfensters.</summary>
    /// <returns>Die Dateibeschreibung oder der Prozessname, leer, wenn er nicht zu ermitteln ist.</returns>
    private static string Quellprogramm() {
        // If the clipboard has no owner window, the foreground window stands in as a best guess
        // for the source.
        nint fenster = NativeMethods.GetClipboardOwner();
        if (fenster == nint.Zero) {
            fenster = NativeMethods.GetForegroundWindow();
        }
        NativeMethods.GetWindowThreadProcessId(fenster, out uint prozessId);
        try {
            // Reading MainModule can throw for processes of another bitness or higher rights.
            // Every failure ends in an empty source name.
            using (Process prozess = Process.GetProcessById((int)prozessId)) {
                string? name = prozess.MainModule?.FileVersionInfo.FileDescription;
                return string.IsNullOrWhiteSpace(name) ? prozess.ProcessName : name;
            }
        } catch {
            return "";
        }
    }

    /// <summary>Erfasst den aktuellen Inhalt der Zwischenablage, mit einigen Versuchen, solange sie belegt ist.</summary>
    private void Erfassen() {
        // With no open database, capture stops only once HistoryStore reports itself full. Until
        // then entries go to that store.
        EncryptedHistoryDb? tresor = Tresor();
        if (tresor == null || !tresor.Offen) {
            if (HistoryStore.Voll) {
                return;
            }
        }
        string quelle = Quellprogramm();
        DateTime seit = DateTime.Now;
        // Up to nine COMExceptions are retried, 30 ms apart, so about 270 ms in all. A tenth falls
        // through to the general handler and is logged.
        for (int v = 0; ; v++) {
            try {
                // Ausgeschlossene Inhalte nicht erfassen.
                if (Ausgeschlossen()) {
                    return;
                }
                // The source is read once, before the retries, so every attempt records the same
                // program and the same time.
                Landen(Clipboard.GetDataObject(), quelle, seit);
                break;
            } catch (COMException) when (v < 9) {
                // Noch belegt, kurz warten und neu nehmen.
                Thread.Sleep(30);
            } catch (Exception f) {
                Logger.LogError("Erfassen", f);
                break;
            }
        }
    }

    /// <summary>Liest den Inhalt der Zwischenablage und legt ihn als Eintrag ab: Dateien, sonst ein Bild, sonst Text.</summary>
    private void Landen(IDataObject? o, string quelle, DateTime seit) {
        if (o == null) {
            return;
        }
        // Dateilisten haben Vorrang.
        if (o.GetDataPresent(DataFormats.FileDrop) && o.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } dateien) {
            Landen(new ClipboardPayload { Dateien = dateien }, ClipboardContentKind.Files, quelle, null, seit);
            return;
        }
        // Das PNG-Format hat Vorrang vor der Bitmap.
        MemoryStream? png = null;
        // The PNG is taken only when it arrives as a MemoryStream. Any other shape leaves png
        // null, and the bitmap path is tried instead.
        if (o.GetDataPresent("PNG") && o.GetData("PNG") is MemoryStream alsMemory) {
            png = alsMemory;
        }
        BitmapSource? bild = null;
        // The bitmap is read only when no PNG was found, so a copy that offers both formats is
        // stored from its PNG bytes.
        if (png == null && o.GetDataPresent(DataFormats.Bitmap)) {
            BitmapSource? aufgefangen = Clipboard.GetImage();
            if (aufgefangen != null) {
                // Auf 32 Bit bringen.
                bild = new FormatConvertedBitmap(aufgefangen, System.Windows.Media.PixelFormats.Bgr32, null, 0);
            }
        }
        // Text is read even for images, and is stored with the image in the payload.
        string? text = o.GetDataPresent(DataFormats.UnicodeText) ? o.GetData(DataFormats.UnicodeText) as string : null;
        if (png != null || bild != null) {
            // The bitmap is frozen so the worker task can read it off the dispatcher thread.
            bild?.Freeze();
            // The stream is copied to an array here on the dispatcher thread. The lambda then
            // holds no clipboard object.
            byte[]? pngBytes = png?.ToArray();
            Landen(null, ClipboardContentKind.Image, quelle, () => {
                BitmapSource z = bild ?? ImageUtilities.DecodeImage(pngBytes!)!;
                byte[] rohdaten = pngBytes ?? ImageUtilities.EncodePng(z);
                return (new ClipboardPayload { Png = rohdaten, Text = text }, ImageUtilities.CreateThumbnail(z, 160), z.PixelWidth, z.PixelHeight);
            }, seit);
            return;
        }
        // Empty text, whitespace-only text and text longer than 20,000,000 characters are dropped.
        // HTML and RTF are read only after text has passed these checks.
        if (string.IsNullOrEmpty(text) || text.Length > GrenzeErfassung || string.IsNullOrWhiteSpace(text)) {
            return;
        }
        string? html = o.GetDataPresent(DataFormats.Html) ? o.GetData(DataFormats.Html) as string : null;
        string? rtf = o.GetDataPresent(DataFormats.Rtf) ? o.GetData(DataFormats.Rtf) as string : null;
        Landen(new ClipboardPayload { Text = text, Html = html, Rtf = rtf }, ClipboardContentKind.Text, quelle, null, seit);
    }

    /// <summary>Legt einen erfassten Inhalt im Hintergrund ab, die Bildarbeit laeuft dort mit. Die Meldung kommt auf dem aufrufenden Thread.</summary>
    private void Landen(ClipboardPayload? inhalt, ClipboardContentKind art, string quelle, Func<(ClipboardPayload, byte[], int, int)>? bildArbeit, DateTime seit) {
        // The dispatcher is captured before Task.Run. Inside the task, CurrentDispatcher would
        // belong to the pool thread, and the event would never be raised where listeners expect
        // it.
        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        Task.Run(() => {
            try {
                byte[]? miniaturBytes = null;
                int breite = 0;
                int hoehe = 0;
                // Decoding, PNG encoding and the 160 px thumbnail run on the pool thread, so the
                // UI thread is not blocked by large images.
                if (bildArbeit != null) {
                    (ClipboardPayload z, byte[] miniatur, int b, int h) = bildArbeit();
                    inhalt = z;
                    miniaturBytes = miniatur;
                    breite = b;
                    hoehe = h;
                }
                // Ohne offene Datenbank in den Vorrat.
                EncryptedHistoryDb? tresor = Tresor();
                if (tresor == null || !tresor.Offen) {
                    // Entries without an open database go to HistoryStore, and no Gespeichert
                    // event is raised for them.
                    HistoryStore.Add(new HistoryStore.HistoryEntry(inhalt!, art, quelle, miniaturBytes, breite, hoehe, seit));
                    return;
                }
                (long gespeichertId, bool neu) = tresor.InsertEntry(inhalt!, art, quelle, miniaturBytes, breite, hoehe, seit);
                // The second value is false when InsertEntry found the same content and only moved
                // it to the top.
                dispatcher.BeginInvoke(new Action(() => Gespeichert?.Invoke(gespeichertId, neu)));
            } catch (Exception f) {
                Logger.LogError("Ablegen", f);
            }
        });
    }

    /// <summary>Legt einen Inhalt in die Zwischenablage. alsText legt nur Text ab; mit inVerlauf wird die eigene Belegung nicht gemerkt und danach wieder erfasst.</summary>
    public void WriteToClipboard(ClipboardPayload o, bool alsText, bool inVerlauf = false) {
        // Text, bei alsText auch die Pfade als Text.
        List<(uint, byte[])> fassungen = [];
        // Text has priority. File paths become newline-separated text only when alsText is set and
        // the payload has no text.
        string? anzeige = o.Text ?? (alsText && o.Dateien != null ? string.Join(Environment.NewLine, o.Dateien) : null);
        if (anzeige != null) {
            // CF_UNICODETEXT needs a terminating NUL, so "ab" becomes 6 bytes.
            fassungen.Add((FormatText, Encoding.Unicode.GetBytes(anzeige + "\0")));
        }
        if (!alsText) {
            if (o.Dateien != null) {
                fassungen.Add((FormatDateien, Ablagestueck(o.Dateien)));
            }
            if (o.Html != null) {
                // The HTML is written as UTF-8 with a terminating NUL.
                fassungen.Add((NativeMethods.RegisterClipboardFormat("HTML Format"), Encoding.UTF8.GetBytes(o.Html + "\0")));
            }
            if (o.Rtf != null) {
                fassungen.Add((NativeMethods.RegisterClipboardFormat("Rich Text Format"), Encoding.Default.GetBytes(o.Rtf + "\0")));
            }
            if (o.Png != null) {
                BitmapSource? a = ImageUtilities.DecodeImage(o.Png);
                if (a != null) {
                    // The image is offered twice, as a CF_DIB for plain readers and as the
                    // original PNG bytes. Both are added only if the PNG decodes.
                    fassungen.Add((FormatBild, Ablagestueck(a)));
                    fassungen.Add((_png, o.Png));
                }
            }
        }
        // Die Zwischenablage oeffnen, notfalls nach kurzem Warten.
        bool belegt = false;
        // Opening uses our own window, so EmptyClipboard makes it the owner. There are up to 20
        // attempts, 15 ms apart, so about 300 ms.
        for (int v = 0; v < 20 && !(belegt = NativeMethods.OpenClipboard(_fenster.Handle)); v++) {
            Thread.Sleep(15);
        }
        if (!belegt) {
            Logger.LogMessage("Zwischenablage belegt, Inhalt nicht abgelegt");
            return;
        }
        try {
            // EmptyClipboard clears every format of the previous owner. Only the formats built
            // above remain.
            NativeMethods.EmptyClipboard();
            foreach ((uint format, byte[] daten) in fassungen) {
                nint raum = NativeMethods.GlobalAlloc(Beweglich, (nuint)(uint)daten.Length);
                // If an allocation fails, that format is skipped, and the other formats are still
                // placed.
                if (raum == nint.Zero) {
                    continue;
                }
                Marshal.Copy(daten, 0, NativeMethods.GlobalLock(raum), daten.Length);
                NativeMethods.GlobalUnlock(raum);
                // On success, the system owns the memory and it must not be freed here.
                if (NativeMethods.SetClipboardData(format, raum) == nint.Zero) {
                    // Nicht uebernommen, den Speicher selbst freigeben.
                    NativeMethods.GlobalFree(raum);
                }
            }
        } finally {
            NativeMethods.CloseClipboard();
        }
        // Die eigene Belegung nicht erneut erfassen.
        if (!inVerlauf) {
            // The number is read after CloseClipboard, so it matches the one the update message
            // will see. With inVerlauf the write is captured like any foreign copy.
            _belegung = NativeMethods.GetClipboardSequenceNumber();
        }
    }

    /// <summary>Baut eine Dateiliste als ablegbaren Raum.</summary>
    /// <returns>Die DROPFILES-Struktur mit der Pfadliste in Breitzeichen.</returns>
    private static byte[] Ablagestueck(string[] pfade) {
        // DROPFILES ends with a double NUL. For the paths "a" and "b" that is "a\0b\0\0", 5 chars
        // = 10 bytes, so 30 bytes in total.
        byte[] zeichen = Encoding.Unicode.GetBytes(string.Join("\0", pfade) + "\0\0");
        byte[] roh = new byte[Dateigrundgroesse + zeichen.Length];
        // Kopf: Versatz der Liste, an Stelle 16 die Kennung fuer Breitzeichen.
        BitConverter.GetBytes((uint)Dateigrundgroesse).CopyTo(roh, 0);
        // The pt and fNC bytes at 4 to 15 stay zero. fWide = 1 at offset 16 marks the paths as
        // UTF-16.
        BitConverter.GetBytes(1).CopyTo(roh, 16);
        zeichen.CopyTo(roh, Dateigrundgroesse);
        return roh;
    }

    /// <summary>Baut ein Bild von unten nach oben als ablegbaren DIB.</summary>
    /// <returns>Den Raum mit dem 40-Byte-Kopf.</returns>
    private static byte[] Ablagestueck(BitmapSource o) {
        FormatConvertedBitmap z = new FormatConvertedBitmap(o, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        // Bgr32 has 4 bytes per pixel, so each row is already a multiple of 4 and needs no
        // padding. For a width of 3 that is 12 bytes.
        int breite = z.PixelWidth, hoehe = z.PixelHeight, zeile = breite * 4;
        // A 3x2 image gives 40 + 12*2 = 64 bytes.
        byte[] roh = new byte[Bildkopfgroesse + zeile * hoehe];
        // The positive height at offset 8 means bottom-up rows. Compression at offset 16 stays 0,
        // which is BI_RGB.
        BitConverter.GetBytes((uint)Bildkopfgroesse).CopyTo(roh, 0);
        BitConverter.GetBytes(breite).CopyTo(roh, 4);
        BitConverter.GetBytes(hoehe).CopyTo(roh, 8);
        BitConverter.GetBytes((ushort)1).CopyTo(roh, 12);
        BitConverter.GetBytes((ushort)32).CopyTo(roh, 14);
        // biSizeImage holds only the pixel bytes, without the header.
        BitConverter.GetBytes(zeile * hoehe).CopyTo(roh, 20);
        byte[] pixel = new byte[zeile * hoehe];
        z.CopyPixels(pixel, zeile, 0);
        // Rows are copied in reverse, because WPF delivers top row first and a bottom-up DIB
        // stores the bottom row first.
        for (int v = 0; v < hoehe; v++) {
            Buffer.BlockCopy(pixel, v * zeile, roh, Bildkopfgroesse + (hoehe - 1 - v) * zeile, zeile);
        }
        return roh;
    }

    /// <summary>Der Ordner fuer Bilddateien, die per Ziehen abgegeben werden.</summary>
    public static string ZiehOrdner => Path.Combine(Path.GetTempPath(), "Zwischenablage-Ziehen");

    /// <summary>Loescht Dateien im Ziehordner, die aelter als angegeben sind. Fehler bleiben still.</summary>
    public static void DeleteOldDragFiles(TimeSpan alter) {
        try {
            if (!Directory.Exists(ZiehOrdner)) {
                return;
            }
            foreach (string datei in Directory.GetFiles(ZiehOrdner)) {
                if (DateTime.Now - File.GetCreationTime(datei) > alter) {
                    File.Delete(datei);
                }
            }
        } catch {
            // Aufraeumen ist nur ein Versuch.
        }
    }

    /// <summary>Baut ein Datenobjekt zum Ziehen. Ein Bild wird zusaetzlich als Datei im Ziehordner abgelegt.</summary>
    public static DataObject CreateDataObject(ClipboardPayload o) {
        DataObject daten = new();
        if (o.Png != null) {
            // Before a new drag file is written, files older than 10 minutes are cleared.
            DeleteOldDragFiles(TimeSpan.FromMinutes(10));
            Directory.CreateDirectory(ZiehOrdner);
            // The name has one-second resolution. Two drags in the same second write to the same
            // file.
            string datei = Path.Combine(ZiehOrdner, $"Bild_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png");
            File.WriteAllBytes(datei, o.Png);
            daten.SetFileDropList(new StringCollection { datei });
            BitmapSource? bild = ImageUtilities.DecodeImage(o.Png);
            if (bild != null) {
                daten.SetImage(bild);
            }
            daten.SetData("PNG", new MemoryStream(o.Png));
            return daten;
        }
        if (o.Dateien != null) {
            StringCollection pfade = new();
            // Paths that no longer exist are left out of the drop list. Text, HTML and RTF are
            // still added next to it.
            pfade.AddRange(o.Dateien.Where(pfad => File.Exists(pfad) || Directory.Exists(pfad)).ToArray());
            daten.SetFileDropList(pfade);
        }
        if (o.Text != null) {
            daten.SetText(o.Text, TextDataFormat.UnicodeText);
        }
        if (o.Html != null) {
            daten.SetData(DataFormats.Html, o.Html);
        }
        if (o.Rtf != null) {
            daten.SetData(DataFormats.Rtf, o.Rtf);
        }
        return daten;
    }
}
