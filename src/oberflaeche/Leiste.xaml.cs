/*
 * Shows the clipboard history from the app's encrypted store in a small window that is docked to a
 * screen edge, opened at the mouse, or placed at a saved point. OpenPanel records the window to
 * paste into, applies the layout for the configured position, reloads the list if it is stale or
 * still filtered, and sizes the window in device pixels. Pasting writes the entry to the
 * clipboard, moves it to the top of the store, and sends a paste keystroke to the target window.
 * Several methods share state: _trefferVeraltet marks the list and total as stale after changes,
 * _unteres is the entry shown in the action popup, and _position is the layout last applied.
 * Without LicenseManager.Plus, only entries among the first DemoGrenze of the whole history are
 * usable, and every other entry is marked locked. Edge handles let the user resize the window and
 * store the new size in the settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ClipboardApp;
using Zwischenablage.Daten;
using ClipboardMonitor = App.Distribution.ClipboardMonitor;

namespace Zwischenablage.Oberflaeche;

/// <summary>
/// Die kleine Leiste am Bildschirmrand: die letzten Einträge, Suchfeld darüber.
/// </summary>
public partial class Leiste : Window
{
    /// <summary>
    /// Number of entries per query with LicenseManager.Plus, used both for the first load and for
    /// each further page that ListeGescrollt fetches.
    /// </summary>
    private const int Seitengroesse = 200;
    /// <summary>
    /// Cap on the first load without Plus; LoadEntries then sets _alleGeladen, so scrolling never
    /// fetches more.
    /// </summary>
    private const int PartiegroesseFrei = 100;

    /// <summary>
    /// SetWindowPos flags: keep the current Z order and do not activate the window when moving or
    /// sizing it.
    /// </summary>
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// Makes MonitorFromPoint return the nearest monitor when the point lies on no monitor, so
    /// DpiFaktor always gets a handle.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// Asks GetDpiForMonitor for the effective DPI, the value that screen scaling is based on.
    /// </summary>
    private const int MDT_EFFECTIVE_DPI = 0;

    private readonly App _app;
    private readonly DispatcherTimer _suchTimer;
    private readonly ObservableCollection<Eintrag> _eintraege = new();
    /// <summary>
    /// Window handle to paste into when the panel is not pinned; OpenPanel sets it on every call,
    /// even when the panel is already visible.
    /// </summary>
    private nint _zielFenster;

    // Ein Klick öffnet die Details erst beim Loslassen: wer den Eintrag zieht, zieht ihn nur.
    private Point _klickPunkt;
    /// <summary>
    /// Entry under a single left click, armed on press; it is cleared when a drag starts or the
    /// button is released, so only one of the two actions can follow.
    /// </summary>
    private Eintrag? _gezogen;
    /// <summary>
    /// True only while DragDrop.DoDragDrop runs, so that Deaktiviert does not hide the panel while
    /// the drag leaves the window.
    /// </summary>
    private bool _ziehtGerade;

    /// <summary>
    /// Set when the last query returned fewer rows than asked for (or without Plus); ListeGescrollt
    /// then stops paging.
    /// </summary>
    private bool _alleGeladen;

    /// <summary>Ob die Gesamtzahl beim nächsten Laden neu gezählt wird.</summary>
    private bool _trefferVeraltet = true;

    /// <summary>
    /// Layout last applied by LayoutFuerPosition, which returns early when asked for the same
    /// position again.
    /// </summary>
    private Position _position = (Position)(-1);
    /// <summary>
    /// Entry whose details the action popup shows; the popup buttons act on it, and it is null when
    /// the popup is closed.
    /// </summary>
    private Eintrag? _unteres;
    /// <summary>
    /// Total shown in entryCountText: recounted from the store only when _trefferVeraltet is set,
    /// otherwise RefreshEntries adds one and Loeschen subtracts one.
    /// </summary>
    private long _gesamt;
    private bool _dialogOffen;
    /// <summary>
    /// IDs that may be used without Plus, rebuilt by Schutzheimliste; with Plus the set is empty
    /// and is not consulted.
    /// </summary>
    private HashSet<long> _freieIds = new();
    /// <summary>
    /// Raised around this class's own SetWindowPos calls so that the LocationChanged events they
    /// cause are not stored as a fixed position.
    /// </summary>
    private bool _setztPosition;

    /// <summary>
    /// One invisible resize strip per ResizeEdge, built once by GriffeAnlegen and shown or hidden
    /// per position by GriffeZeigen.
    /// </summary>
    private readonly Dictionary<ResizeEdge, Border> _griffe = new();
    /// <summary>
    /// Edge being dragged, or null; the strip's move and release handlers act only while it matches
    /// their own edge.
    /// </summary>
    private ResizeEdge? _ziehKante;
    /// <summary>
    /// Cursor, window bounds and work area captured at the start of a resize; GroesseZiehen always
    /// works from these plus the total cursor offset, so rounding does not build up over moves.
    /// </summary>
    private NativeMethods.NativePoint _ziehStart;
    private WindowRect _ziehRechteck;
    private System.Drawing.Rectangle _ziehArbeitsflaeche;

    /// <summary>
    /// Takes screen coordinates and sizes in pixels, which is why Platzieren scales its base sizes
    /// by DpiFaktor before calling it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(NativeMethods.NativePoint pt, uint flags);

    /// <summary>
    /// Returns an HRESULT; DpiFaktor treats any non-zero result as failure.
    /// </summary>
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Fills the outer window bounds in screen pixels into WindowRect, whose fields follow the
    /// order of the Win32 RECT.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hWnd, out WindowRect rect);

    /// <summary>Ob gerade ein Bearbeiten-Fenster offen ist. Solange schließt sich die Leiste
    /// nicht, wenn sie den Fokus verliert.</summary>
    public bool DialogOffen
    {
        get => _dialogOffen;
        set => _dialogOffen = value;
    }

    /// <summary>Festgepinnt, wie die Schaltfläche es zeigt: die Leiste bleibt dann nach dem Einfügen offen.</summary>
    public bool Festgepinnt => pinToggle.IsChecked ?? false;

    /// <summary>
    /// Binds the list to _eintraege, so adding and clearing entries updates the view, then creates
    /// the resize strips and wires every input handler.
    /// </summary>
    public Leiste(App app)
    {
        _app = app;
        InitializeComponent();
        entryListBox.ItemsSource = _eintraege;
        GriffeAnlegen();
        // This DispatcherTimer overload starts the timer at once, so it is stopped again here;
        // SucheGeaendert restarts it on each change, and the query runs 60 ms after the last
        // keystroke.
        _suchTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Input, SuchTimerTick, Dispatcher);
        _suchTimer.Stop();
        searchBox.TextChanged += SucheGeaendert;
        foreach (var radio in new[] { filterAllRadio, filterImagesRadio, filterTextRadio, filterFilesRadio })
        {
            radio.Checked += FilterGewechselt;
        }
        Deactivated += Deaktiviert;
        PreviewKeyDown += TasteGedrueckt;
        entryListBox.TextInput += TextEingabe;
        entryListBox.PreviewMouseLeftButtonDown += ListeMausRunter;
        entryListBox.PreviewMouseMove += ListeMausBewegt;
        entryListBox.PreviewMouseLeftButtonUp += ListeMausHoch;
        entryListBox.MouseDoubleClick += ListeDoppelklick;
        // ScrollChanged bubbles up from the ScrollViewer inside the ListBox, which offers no CLR
        // event for it, so the handler is attached as a routed handler.
        entryListBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ListeGescrollt));
        titleBar.MouseLeftButtonDown += TitelMausRunter;
        LocationChanged += PositionGeaendert;
        settingsButton.Click += EinstellungenKlick;
        pinToggle.Checked += FestgepinntAn;
        pinToggle.Unchecked += FestgepinntAus;
        pasteButton.Click += EinfuegenKlick;
        pasteAsTextButton.Click += AlsTextKlick;
        pinEntryButton.Click += AnheftenKlick;
        editButton.Click += BearbeitenKlick;
        deleteButton.Click += LoeschenKlick;
    }

    /// <summary>
    /// Showing the window once at -20000,-20000 and hiding it again creates the native window and
    /// runs a first layout and Loaded before the panel is ever opened for real.
    /// </summary>
    public void PrimeWindow()
    {
        Left = -20000;
        Top = -20000;
        Show();
        Hide();
    }

    /// <summary>
    /// When already visible, this only reactivates the window and focuses the search box, keeping
    /// the current list, search and placement.
    /// </summary>
    public void OpenPanel(nint zielFenster, Stopwatch? stoppuhr = null)
    {
        _zielFenster = zielFenster;
        if (IsVisible)
        {
            Activate();
            searchBox.Focus();
            return;
        }
        var position = _app.Einstellungen.Position;
        LayoutFuerPosition(position);
        // Reloads when something changed since the last load, or when a search or filter is left
        // over; clearing the text and checking the All filter also raise SucheGeaendert and
        // FilterGewechselt.
        if (_trefferVeraltet || searchBox.Text.Length > 0 || filterAllRadio.IsChecked == false)
        {
            searchBox.Text = "";
            filterAllRadio.IsChecked = true;
            LoadEntries();
        }
        // Placement comes after the load and before Show, so the window appears at its final
        // bounds.
        Platzieren(position);
        Show();
        Activate();
        if (_eintraege.Count > 0)
        {
            entryListBox.SelectedIndex = 0;
            entryListBox.ScrollIntoView(_eintraege[0]);
        }
        searchBox.Focus();
        // Raises a subtitle change only for the first 30 entries, so their bound subtitle is read
        // again when the panel opens.
        foreach (var eintrag in _eintraege.Take(30))
        {
            eintrag.RaiseSubtitleChanged();
        }
        if (stoppuhr != null)
        {
            // Loaded priority is below Render, so the elapsed time is taken after the pending
            // layout and render work for showing the panel.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() => Logger.LogMeasurement("leiste_sichtbar_ms", stoppuhr.Elapsed.TotalMilliseconds)));
        }
    }

    /// <summary>
    /// Switches to the text filter only while the panel is shown; FilterGewechselt then reloads the
    /// list.
    /// </summary>
    public void SelectDefaultFilter()
    {
        if (IsVisible)
        {
            filterTextRadio.IsChecked = true;
        }
    }

    /// <summary>
    /// Besides hiding the window, closes the popup and drops the preview image and text so they are
    /// not kept while hidden.
    /// </summary>
    public void ClosePanel()
    {
        actionPopup.IsOpen = false;
        _unteres = null;
        previewImage.Source = null;
        previewText.Text = "";
        if (IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// With neu, the cached total grows by one without a recount; the list reloads at once only
    /// when shown with no search, otherwise the stale flag makes the next OpenPanel reload and
    /// recount.
    /// </summary>
    public void RefreshEntries(long? eintragId = null, bool neu = false)
    {
        if (neu) _gesamt++;
        if (IsVisible && searchBox.Text.Length == 0)
        {
            LoadEntries();
            return;
        }
        _trefferVeraltet = true;
    }

    /// <summary>
    /// Does nothing while the store is missing or closed; otherwise replaces the whole list with
    /// the first page for the current filter and search. Example: with Plus, max is 200, and 150
    /// hits set _alleGeladen; without Plus, at most 100 rows load and paging stays off.
    /// </summary>
    public void LoadEntries()
    {
        var tresor = _app.Tresor;
        if (tresor is null || !tresor.Offen) return;
        var stoppuhr = Stopwatch.StartNew();
        var max = LicenseManager.Plus ? Seitengroesse : PartiegroesseFrei;
        var treffer = tresor.QueryEntries(AktuellerFilter, searchBox.Text, 0, max);
        _alleGeladen = treffer.Count < max || !LicenseManager.Plus;
        // The free IDs are rebuilt before the loop, so each row's Gesperrt flag reflects the
        // store's current order.
        Schutzheimliste(tresor);
        // Shortcut numbers 1 to 10 are given only in the unfiltered, unsearched view, where the
        // first rows are the newest entries.
        bool nummerieren = AktuellerFilter == Filter.All && searchBox.Text.Length == 0;
        _eintraege.Clear();
        for (int i = 0; i < treffer.Count; i++)
        {
            if (nummerieren && i < 10)
            {
                treffer[i].Nummer = i + 1;
            }
            treffer[i].Gesperrt = Schutzheim(treffer[i]);
            _eintraege.Add(treffer[i]);
        }
        // The total is recounted only when stale; otherwise the running value kept by
        // RefreshEntries and Loeschen is shown.
        if (_trefferVeraltet)
        {
            _gesamt = tresor.CountEntries();
        }
        _trefferVeraltet = false;
        emptyText.Visibility = _eintraege.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        emptyText.Text = searchBox.Text.Length > 0 ? Translator.Translate("Nichts gefunden.") : Translator.Translate("Noch nichts kopiert.");
        entryCountText.Text = Translator.FormatText("{0:N0} Einträge", new object[] { _gesamt });
        if (_eintraege.Count > 0)
        {
            entryListBox.SelectedIndex = 0;
        }
        // The measurement name tells a search apart from a plain list load.
        Logger.LogMeasurement(searchBox.Text.Length > 0 ? "suche_ms" : "liste_laden_ms", stoppuhr.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Returns the first checked radio in this order; when none is checked, it falls back to All.
    /// </summary>
    private Filter AktuellerFilter
    {
        get
        {
            if (filterImagesRadio.IsChecked == true) return Filter.Images;
            if (filterTextRadio.IsChecked == true) return Filter.Text;
            if (filterFilesRadio.IsChecked == true) return Filter.Files;
            return Filter.All;
        }
    }

    /// <summary>
    /// Fetches the next page when the view is within 400 units of its scroll end, along the axis of
    /// the current layout. Example: ScrollableHeight 1000 and VerticalOffset 620 load the rows from
    /// _eintraege.Count onward.
    /// </summary>
    private void ListeGescrollt(object? sender, ScrollChangedEventArgs e)
    {
        var tresor = _app.Tresor;
        if (_alleGeladen || tresor is null || !tresor.Offen) return;
        var viewer = (ScrollViewer)e.OriginalSource;
        bool amEnde = Waagrecht
            ? viewer.HorizontalOffset >= viewer.ScrollableWidth - 400
            : viewer.VerticalOffset >= viewer.ScrollableHeight - 400;
        if (!amEnde) return;
        var weiter = tresor.QueryEntries(AktuellerFilter, searchBox.Text, _eintraege.Count, Seitengroesse);
        // A short page means the store has no more rows, which ends paging until the next
        // LoadEntries.
        _alleGeladen = weiter.Count < Seitengroesse;
        foreach (var eintrag in weiter)
        {
            eintrag.Gesperrt = Schutzheim(eintrag);
            _eintraege.Add(eintrag);
        }
    }

    /// <summary>
    /// Without Plus, the free set is the IDs of the first DemoGrenze entries of the whole history,
    /// unfiltered and unsearched, so an entry's lock depends on its place in the full history, not
    /// in the current view.
    /// </summary>
    private void Schutzheimliste(EncryptedHistoryDb tresor)
    {
        _freieIds = LicenseManager.Plus
            ? new HashSet<long>()
            : tresor.QueryEntries(Filter.All, "", 0, LicenseManager.DemoGrenze)
                .Select(m => m.Id)
                .ToHashSet();
    }

    /// <summary>
    /// True means locked: never with Plus, otherwise for every entry outside _freieIds.
    /// </summary>
    private bool Schutzheim(Eintrag eintrag)
    {
        return !LicenseManager.Plus && !_freieIds.Contains(eintrag.Id);
    }

    /// <summary>
    /// For locked entries, shows the hint and returns true so the caller stops before touching the
    /// entry.
    /// </summary>
    private bool GesperrtMitHinweis(Eintrag eintrag)
    {
        if (!Schutzheim(eintrag)) return false;
        Schutzhinweis();
        return true;
    }

    /// <summary>
    /// Replaces the hint line for four seconds and then restores the text that matches the pinned
    /// state at that moment; each call runs its own timer.
    /// </summary>
    private void Schutzhinweis()
    {
        hintText.Text = Translator.Translate("Nur in Clipstead Plus · Einstellungen → Über");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            hintText.Text = Festgepinnt
                ? Translator.Translate("Festgepinnt · Enter einfügen")
                : Translator.Translate("Enter einfügen · Umschalt+Enter als Text");
        };
        timer.Start();
    }

    /// <summary>
    /// Follows the layout actually applied, not the settings, so key handling and paging use the
    /// axis currently on screen.
    /// </summary>
    private bool Waagrecht => _position is Position.Top or Position.Bottom;

    /// <summary>
    /// Horizontal positions use the card template in a horizontal panel that scrolls sideways,
    /// vertical ones use rows that scroll up and down; the popup opens toward the inside of the
    /// screen.
    /// </summary>
    private void LayoutFuerPosition(Position position)
    {
        if (position == _position) return;
        _position = position;
        bool waagrecht = position is Position.Top or Position.Bottom;
        entryListBox.ItemTemplate = (DataTemplate)Resources[waagrecht ? "KarteVorlage" : "ZeileVorlage"];
        entryListBox.ItemsPanel = (ItemsPanelTemplate)Resources[waagrecht ? "WaagrechtPanel" : "SenkrechtPanel"];
        ScrollViewer.SetHorizontalScrollBarVisibility(entryListBox, waagrecht ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(entryListBox, waagrecht ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
        actionPopup.Placement = position switch
        {
            Position.Left => PlacementMode.Right,
            Position.Top => PlacementMode.Bottom,
            Position.Bottom => PlacementMode.Top,
            _ => PlacementMode.Left,
        };
    }

    /// <summary>
    /// Computes bounds in device pixels on the monitor under the cursor; the default is a
    /// 380-unit-wide strip at the right edge. Example: at 144 DPI the factor is 1.5, so the width
    /// is 570 pixels. A set vertical length of 600 on a 1040-pixel-high work area puts the top 220
    /// pixels below the work area top.
    /// </summary>
    private void Platzieren(Position position)
    {
        NativeMethods.GetCursorPos(out var maus);
        var flaeche = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(maus.X, maus.Y)).WorkingArea;
        double faktor = DpiFaktor(maus.X, maus.Y);
        int breite = (int)(380 * faktor);
        int hoehe = flaeche.Height;
        int links = flaeche.Right - breite;
        int oben = flaeche.Top;
        var einstellungen = _app.Einstellungen;
        int laengeWaagrecht = einstellungen.LaengeWaagrecht;
        int laengeSenkrecht = einstellungen.LaengeSenkrecht;
        // A stored length of 0 means the full work area; larger values are capped to it.
        int breiteWaagrecht = laengeWaagrecht > 0 ? Math.Min(laengeWaagrecht, flaeche.Width) : flaeche.Width;
        int hoeheSenkrecht = laengeSenkrecht > 0 ? Math.Min(laengeSenkrecht, flaeche.Height) : flaeche.Height;
        if (position is Position.Right or Position.Left)
        {
            hoehe = hoeheSenkrecht;
            oben = flaeche.Top + (flaeche.Height - hoeheSenkrecht) / 2;
        }
        switch (position)
        {
            case Position.Left:
                links = flaeche.Left;
                break;
            case Position.Top:
                breite = breiteWaagrecht;
                hoehe = (int)(250 * faktor);
                links = flaeche.Left + (flaeche.Width - breiteWaagrecht) / 2;
                oben = flaeche.Top;
                break;
            case Position.Bottom:
                breite = breiteWaagrecht;
                hoehe = (int)(250 * faktor);
                links = flaeche.Left + (flaeche.Width - breiteWaagrecht) / 2;
                oben = flaeche.Bottom - hoehe;
                break;
            // Opens 12 units right of and 40 units above the cursor, clamped so the window stays
            // inside the work area; the width and height are capped first, which keeps each clamp
            // range valid.
            case Position.Mouse:
                breite = Math.Min(einstellungen.FreiBreite > 0 ? einstellungen.FreiBreite : breite, flaeche.Width);
                hoehe = Math.Min(einstellungen.FreiHoehe > 0 ? einstellungen.FreiHoehe : (int)(620 * faktor), flaeche.Height);
                links = Math.Clamp(maus.X + (int)(12 * faktor), flaeche.Left, flaeche.Right - breite);
                oben = Math.Clamp(maus.Y - (int)(40 * faktor), flaeche.Top, flaeche.Bottom - hoehe);
                break;
            case Position.Fixed:
                breite = Math.Min(einstellungen.FreiBreite > 0 ? einstellungen.FreiBreite : breite, flaeche.Width);
                hoehe = Math.Min(einstellungen.FreiHoehe > 0 ? einstellungen.FreiHoehe : (int)(620 * faktor), flaeche.Height);
                // FestX of int.MinValue means no position was stored, so the window is centred
                // instead.
                if (einstellungen.FestX != int.MinValue)
                {
                    // A stored point is clamped on the monitor that contains it; the Math.Max
                    // keeps the clamp range valid when the window is wider or taller than that
                    // monitor.
                    var fest = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(einstellungen.FestX, einstellungen.FestY)).WorkingArea;
                    links = Math.Clamp(einstellungen.FestX, fest.Left, Math.Max(fest.Left, fest.Right - breite));
                    oben = Math.Clamp(einstellungen.FestY, fest.Top, Math.Max(fest.Top, fest.Bottom - hoehe));
                    hoehe = Math.Min(hoehe, fest.Height);
                }
                else
                {
                    links = flaeche.Left + (flaeche.Width - breite) / 2;
                    oben = flaeche.Top + (flaeche.Height - hoehe) / 2;
                }
                break;
        }
        GriffeZeigen(position);
        if (position is Position.Mouse or Position.Fixed)
        {
            // Free windows open the popup toward the wider side: when the window's centre is right
            // of the work area's centre, the popup goes to the left.
            actionPopup.Placement = links + breite / 2 > flaeche.Left + flaeche.Width / 2 ? PlacementMode.Left : PlacementMode.Right;
        }
        // EnsureHandle creates the native window if it does not exist yet, so SetWindowPos always
        // gets a valid handle.
        nint handle = new WindowInteropHelper(this).EnsureHandle();
        _setztPosition = true;
        // The same bounds are set twice, and the second call applies them again after any change
        // the first move caused; _setztPosition spans both calls so FestePositionMerken ignores
        // them.
        SetWindowPos(handle, IntPtr.Zero, links, oben, breite, hoehe, SWP_NOZORDER | SWP_NOACTIVATE);
        SetWindowPos(handle, IntPtr.Zero, links, oben, breite, hoehe, SWP_NOZORDER | SWP_NOACTIVATE);
        _setztPosition = false;
    }

    /// <summary>
    /// Adds a 7-unit strip on each window edge with a resize cursor. The almost transparent but
    /// non-null background lets the strip receive mouse input.
    /// </summary>
    private void GriffeAnlegen()
    {
        foreach (var kante in Enum.GetValues<ResizeEdge>())
        {
            bool waagrecht = kante is ResizeEdge.Top or ResizeEdge.Bottom;
            var griff = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
                Cursor = waagrecht ? Cursors.SizeNS : Cursors.SizeWE,
                Width = waagrecht ? double.NaN : 7,
                Height = waagrecht ? 7 : double.NaN,
                HorizontalAlignment = kante switch
                {
                    ResizeEdge.Right => HorizontalAlignment.Right,
                    ResizeEdge.Left => HorizontalAlignment.Left,
                    _ => HorizontalAlignment.Stretch,
                },
                VerticalAlignment = kante switch
                {
                    ResizeEdge.Bottom => VerticalAlignment.Bottom,
                    ResizeEdge.Top => VerticalAlignment.Top,
                    _ => VerticalAlignment.Stretch,
                },
                ToolTip = Translator.Translate("Ziehen ändert die Größe"),
            };
            // Pressing a strip closes the popup, records the start state and captures the mouse,
            // so moves and the release still arrive once the cursor leaves the strip.
            griff.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                actionPopup.IsOpen = false;
                _ziehKante = kante;
                NativeMethods.GetCursorPos(out _ziehStart);
                GetWindowRect(new WindowInteropHelper(this).Handle, out _ziehRechteck);
                _ziehArbeitsflaeche = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(_ziehStart.X, _ziehStart.Y)).WorkingArea;
                griff.CaptureMouse();
            };
            griff.MouseMove += (_, _) =>
            {
                if (_ziehKante == kante)
                {
                    GroesseZiehen(false);
                }
            };
            // On release, the final size is applied and saved, and then the drag state is cleared.
            griff.MouseLeftButtonUp += (_, _) =>
            {
                if (_ziehKante == kante)
                {
                    GroesseZiehen(true);
                    griff.ReleaseMouseCapture();
                    _ziehKante = null;
                }
            };
            // Strips are added after the existing content of rootGrid, so they lie above it.
            rootGrid.Children.Add(griff);
            _griffe[kante] = griff;
        }
    }

    /// <summary>
    /// Docked vertical panels can change only their height (top and bottom strips), docked
    /// horizontal ones only their width (left and right), and free panels only through the right
    /// and bottom strips.
    /// </summary>
    private void GriffeZeigen(Position position)
    {
        foreach (var (kante, griff) in _griffe)
        {
            bool sichtbar = position switch
            {
                Position.Right or Position.Left => kante is ResizeEdge.Top or ResizeEdge.Bottom,
                Position.Top or Position.Bottom => kante is ResizeEdge.Left or ResizeEdge.Right,
                _ => kante is ResizeEdge.Right or ResizeEdge.Bottom,
            };
            griff.Visibility = sichtbar ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Docked panels stay centred, so their length changes by twice the cursor offset. Example:
    /// dragging the bottom strip 50 pixels down adds 100 to the height and moves the top 50 up.
    /// With speichern, a length that fills the work area is stored as 0, which Platzieren reads as
    /// full length.
    /// </summary>
    private void GroesseZiehen(bool speichern)
    {
        if (_ziehKante is not { } kante || _app.Einstellungen is not { } einstellungen) return;
        NativeMethods.GetCursorPos(out var maus);
        int dx = maus.X - _ziehStart.X;
        int dy = maus.Y - _ziehStart.Y;
        var flaeche = _ziehArbeitsflaeche;
        int links = _ziehRechteck.Left;
        int oben = _ziehRechteck.Top;
        int breite = _ziehRechteck.Right - _ziehRechteck.Left;
        int hoehe = _ziehRechteck.Bottom - _ziehRechteck.Top;
        if (_position is Position.Right or Position.Left)
        {
            // The minimum is 300 pixels, or the work area height if that is smaller.
            hoehe = Math.Clamp(hoehe + 2 * (kante == ResizeEdge.Bottom ? dy : -dy), Math.Min(300, flaeche.Height), flaeche.Height);
            oben = flaeche.Top + (flaeche.Height - hoehe) / 2;
            if (speichern)
            {
                einstellungen.LaengeSenkrecht = hoehe >= flaeche.Height ? 0 : hoehe;
            }
        }
        else if (_position is Position.Top or Position.Bottom)
        {
            // The minimum is 600 pixels, or the work area width if that is smaller.
            breite = Math.Clamp(breite + 2 * (kante == ResizeEdge.Right ? dx : -dx), Math.Min(600, flaeche.Width), flaeche.Width);
            links = flaeche.Left + (flaeche.Width - breite) / 2;
            if (speichern)
            {
                einstellungen.LaengeWaagrecht = breite >= flaeche.Width ? 0 : breite;
            }
        }
        else
        {
            // Free panels grow from their fixed top-left corner, to at least 280 by 240 pixels and
            // at most to the work area's right and bottom edges.
            if (kante == ResizeEdge.Right)
            {
                breite = Math.Clamp(breite + dx, 280, flaeche.Right - links);
            }
            if (kante == ResizeEdge.Bottom)
            {
                hoehe = Math.Clamp(hoehe + dy, 240, flaeche.Bottom - oben);
            }
            if (speichern)
            {
                einstellungen.FreiBreite = breite;
                einstellungen.FreiHoehe = hoehe;
            }
        }
        _setztPosition = true;
        SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero, links, oben, breite, hoehe, SWP_NOZORDER | SWP_NOACTIVATE);
        _setztPosition = false;
    }

    /// <summary>
    /// Stores the top-left corner in screen pixels only for a visible Fixed panel that the user
    /// moved; Platzieren reads these values back for the Fixed position.
    /// </summary>
    private void FestePositionMerken()
    {
        if (_setztPosition || !IsVisible || _position != Position.Fixed || _app.Einstellungen == null) return;
        if (!GetWindowRect(new WindowInteropHelper(this).Handle, out var rechteck)) return;
        _app.Einstellungen.FestX = rechteck.Left;
        _app.Einstellungen.FestY = rechteck.Top;
    }

    /// <summary>
    /// Divides the effective DPI by the 96 DPI baseline, so 144 DPI gives 1.5; if the query fails,
    /// it returns 1.
    /// </summary>
    private static double DpiFaktor(int x, int y)
    {
        var monitor = MonitorFromPoint(new NativeMethods.NativePoint { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
        if (GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out var dpiX, out _) != 0)
        {
            return 1;
        }
        return dpiX / 96d;
    }

    private void TasteGedrueckt(object? sender, KeyEventArgs e)
    {
        bool umschalt = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (e.Key)
        {
            // Escape undoes one layer per press: first the popup, then the search text, and only
            // then the panel itself.
            case Key.Escape:
                e.Handled = true;
                if (actionPopup.IsOpen)
                {
                    actionPopup.IsOpen = false;
                    _unteres = null;
                }
                else if (searchBox.Text.Length > 0)
                {
                    searchBox.Text = "";
                }
                else
                {
                    ClosePanel();
                }
                break;
            // Enter pastes the selected entry, and with Shift as text; the returned task is not
            // awaited.
            case Key.Enter:
                e.Handled = true;
                if (entryListBox.SelectedItem is Eintrag gewaehlt)
                {
                    _ = PasteEntryAsync(gewaehlt, umschalt);
                }
                break;
            // Down leaves the search box for the first entry only in the vertical layout; in the
            // horizontal layout, Right does this, and only with the caret at the end of the text
            // so normal caret movement still works.
            case Key.Down:
                if (searchBox.IsKeyboardFocused && !Waagrecht)
                {
                    e.Handled = true;
                    ListeFokussieren(1);
                }
                break;
            case Key.Right:
                if (searchBox.IsKeyboardFocused && Waagrecht && searchBox.CaretIndex == searchBox.Text.Length)
                {
                    e.Handled = true;
                    ListeFokussieren(1);
                }
                break;
            // Space and Delete are left to the search box while it has focus, so they still type
            // and delete characters there.
            case Key.Space:
                if (searchBox.IsKeyboardFocused) break;
                e.Handled = true;
                if (entryListBox.SelectedItem is Eintrag fuerDetails)
                {
                    DetailUmschalten(fuerDetails);
                }
                break;
            case Key.Delete:
                if (searchBox.IsKeyboardFocused) break;
                e.Handled = true;
                if (entryListBox.SelectedItem is Eintrag zuLoeschen)
                {
                    Loeschen(zuLoeschen);
                }
                break;
            // Up on the first entry returns to the search box in the vertical layout.
            case Key.Up:
                if (entryListBox.IsKeyboardFocusWithin && entryListBox.SelectedIndex <= 0 && !Waagrecht)
                {
                    e.Handled = true;
                    searchBox.Focus();
                }
                break;
        }
        // Arrow keys not handled here move the ListBox selection after this handler runs; queuing
        // DetailNachfuehren lets the open popup follow the new selection.
        if (actionPopup.IsOpen && !e.Handled && e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(DetailNachfuehren));
        }
    }

    /// <summary>
    /// The index is capped to the last entry. UpdateLayout makes the container for that index exist
    /// before it is looked up, so focus can move onto the item.
    /// </summary>
    private void ListeFokussieren(int index)
    {
        if (_eintraege.Count == 0) return;
        entryListBox.SelectedIndex = Math.Min(index, _eintraege.Count - 1);
        entryListBox.UpdateLayout();
        if (entryListBox.ItemContainerGenerator.ContainerFromIndex(entryListBox.SelectedIndex) is ListBoxItem element)
        {
            element.Focus();
        }
    }

    /// <summary>
    /// Walks up from the element hit by the mouse to its ListBoxItem and returns that item's entry,
    /// or null outside any item.
    /// </summary>
    private Eintrag? EintragAus(object quelle)
    {
        if (ItemsControl.ContainerFromElement(entryListBox, quelle as DependencyObject) is not ListBoxItem element)
        {
            return null;
        }
        return element.DataContext as Eintrag;
    }

    /// <summary>
    /// Only a single click arms drag or details; a second click of a double click disarms it, so
    /// ListeMausHoch does not toggle the popup during a double click.
    /// </summary>
    private void ListeMausRunter(object? sender, MouseButtonEventArgs e)
    {
        _gezogen = e.ClickCount == 1 ? EintragAus(e.OriginalSource) : null;
        _klickPunkt = e.GetPosition(entryListBox);
    }

    /// <summary>
    /// A drag starts once the cursor moves past the system drag distance on either axis; disarming
    /// first ensures it starts only once per press.
    /// </summary>
    private void ListeMausBewegt(object? sender, MouseEventArgs e)
    {
        if (_gezogen == null || e.LeftButton != MouseButtonState.Pressed) return;
        var punkt = e.GetPosition(entryListBox);
        if (Math.Abs(punkt.X - _klickPunkt.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(punkt.Y - _klickPunkt.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var eintrag = _gezogen;
        _gezogen = null;
        Ziehen(eintrag);
    }

    /// <summary>
    /// Details toggle only when the button is released over the same entry that was pressed.
    /// </summary>
    private void ListeMausHoch(object? sender, MouseButtonEventArgs e)
    {
        if (_gezogen == null) return;
        var eintrag = _gezogen;
        _gezogen = null;
        if (!ReferenceEquals(EintragAus(e.OriginalSource), eintrag)) return;
        entryListBox.SelectedItem = eintrag;
        DetailUmschalten(eintrag);
    }

    /// <summary>
    /// Locked entries only show the hint. DoDragDrop blocks until the drop ends; when a target
    /// accepts, the entry moves to the top, and the panel either closes or reloads if pinned.
    /// </summary>
    private void Ziehen(Eintrag eintrag)
    {
        var tresor = _app.Tresor;
        if (tresor is null || !tresor.Offen || GesperrtMitHinweis(eintrag)) return;
        var daten = ClipboardMonitor.CreateDataObject(tresor.GetEntry(eintrag.Id));
        _ziehtGerade = true;
        DragDropEffects wirkung;
        try
        {
            wirkung = DragDrop.DoDragDrop(entryListBox, daten, DragDropEffects.Copy | DragDropEffects.Link);
        }
        finally
        {
            _ziehtGerade = false;
        }
        if (wirkung == DragDropEffects.None) return;
        tresor.MoveToTop(eintrag.Id);
        _trefferVeraltet = true;
        if (!Festgepinnt)
        {
            ClosePanel();
            return;
        }
        LoadEntries();
    }

    /// <summary>
    /// A second activation on the entry already shown closes the popup; any other entry replaces
    /// the content.
    /// </summary>
    private void DetailUmschalten(Eintrag eintrag)
    {
        if (actionPopup.IsOpen && ReferenceEquals(_unteres, eintrag))
        {
            actionPopup.IsOpen = false;
            _unteres = null;
            return;
        }
        DetailZeigen(eintrag);
    }

    /// <summary>
    /// Images with PNG data show as an image, and everything else shows its text or, if there is
    /// none, its file list one per line; text longer than 200000 characters is cut and ends with an
    /// ellipsis.
    /// </summary>
    private void DetailZeigen(Eintrag eintrag)
    {
        var tresor = _app.Tresor;
        if (tresor is null || !tresor.Offen) return;
        _unteres = eintrag;
        var inhalt = tresor.GetEntry(eintrag.Id);
        previewImage.Source = null;
        previewText.Text = "";
        if (eintrag.Art == ClipboardContentKind.Image && inhalt.Png != null)
        {
            previewImage.Source = ImageUtilities.DecodeImage(inhalt.Png);
            previewText.Visibility = Visibility.Collapsed;
        }
        else
        {
            var text = inhalt.Text ?? string.Join(Environment.NewLine, inhalt.Dateien ?? Array.Empty<string>());
            previewText.Text = text.Length > 200000 ? text.Substring(0, 200000) + "\n…" : text;
            previewText.Visibility = Visibility.Visible;
            previewText.ScrollToHome();
        }
        titleText.Text = eintrag.Art == ClipboardContentKind.Image
            ? eintrag.Titel
            : eintrag.Art == ClipboardContentKind.Files
                ? Translator.FormatText("{0} Datei(en)", new object[] { inhalt.Dateien?.Length ?? 0 })
                : Translator.FormatText("{0:N0} Zeichen", new object[] { inhalt.Text?.Length ?? 0 });
        detailsText.Text = $"{eintrag.QuelleAnzeige} · {eintrag.Zeit.ToString(Translator.Translate("dd.MM.yyyy HH:mm"))} · {GroesseText(eintrag.Groesse)}";
        pinEntryButton.Content = eintrag.Angeheftet
            ? Translator.Translate("Lösen")
            : Translator.Translate("Anheften");
        editButton.Visibility = eintrag.Art == ClipboardContentKind.Text ? Visibility.Visible : Visibility.Collapsed;
        pasteAsTextButton.Visibility = eintrag.Art == ClipboardContentKind.Image ? Visibility.Collapsed : Visibility.Visible;
        // When the popup opens above or below a horizontal list, it is shifted to the item's left
        // edge within rootGrid, but never to a negative offset.
        if (actionPopup.Placement is PlacementMode.Bottom or PlacementMode.Top
            && entryListBox.ItemContainerGenerator.ContainerFromItem(eintrag) is FrameworkElement element)
        {
            actionPopup.HorizontalOffset = Math.Max(0, element.TranslatePoint(new Point(0, 0), rootGrid).X);
        }
        else
        {
            actionPopup.HorizontalOffset = 0;
        }
        actionPopup.IsOpen = true;
    }

    /// <summary>
    /// Uses 1024-based units. Example: 1536 bytes gives "2 KB" because the KB format has no
    /// decimals, and 3145728 bytes gives "3.0 MB".
    /// </summary>
    private static string GroesseText(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024d:0} KB";
        return $"{bytes / 1024d / 1024d:0.0} MB";
    }

    /// <summary>
    /// A pinned panel stays open, so it pastes into the last foreign window recorded by the app; an
    /// unpinned one closes first and pastes into the window stored by OpenPanel. Festgepinnt is
    /// read again after the await before reloading.
    /// </summary>
    public async Task PasteEntryAsync(Eintrag eintrag, bool alsText)
    {
        var tresor = _app.Tresor;
        if (tresor is null || !tresor.Offen || GesperrtMitHinweis(eintrag)) return;
        var eingang = tresor.GetEntry(eintrag.Id);
        _app.Ablage.WriteToClipboard(eingang, alsText);
        tresor.MoveToTop(eintrag.Id);
        _trefferVeraltet = true;
        nint ziel = Festgepinnt ? _app.LetztesFremdesFenster : _zielFenster;
        if (!Festgepinnt)
        {
            ClosePanel();
        }
        await HotkeyManager.SendPasteAsync(ziel);
        if (Festgepinnt)
        {
            LoadEntries();
        }
    }

    /// <summary>
    /// Pinning is refused with the hint without Plus; the store is updated first, and then the
    /// local flag, subtitle and button text.
    /// </summary>
    private void AnheftenUmschalten(Eintrag eintrag)
    {
        if (!LicenseManager.Plus)
        {
            Schutzhinweis();
            return;
        }
        _app.Tresor?.SetPinned(eintrag.Id, !eintrag.Angeheftet);
        eintrag.Angeheftet = !eintrag.Angeheftet;
        eintrag.RaiseSubtitleChanged();
        pinEntryButton.Content = eintrag.Angeheftet
            ? Translator.Translate("Lösen")
            : Translator.Translate("Anheften");
    }

    /// <summary>
    /// After deletion, the selection stays at the same index, or moves to the new last entry, and
    /// the shortcut numbers are reassigned. The free IDs are rebuilt, since removing an entry can
    /// move another into the first DemoGrenze.
    /// </summary>
    private void Loeschen(Eintrag eintrag)
    {
        _app.Tresor?.DeleteEntry(eintrag.Id);
        var index = _eintraege.IndexOf(eintrag);
        _eintraege.Remove(eintrag);
        _gesamt--;
        entryCountText.Text = Translator.FormatText("{0:N0} Einträge", new object[] { _gesamt });
        if (ReferenceEquals(_unteres, eintrag))
        {
            actionPopup.IsOpen = false;
            _unteres = null;
        }
        if (_eintraege.Count > 0) entryListBox.SelectedIndex = Math.Min(index, _eintraege.Count - 1);
        if (AktuellerFilter == Filter.All && searchBox.Text.Length == 0)
        {
            for (int i = 0; i < _eintraege.Count; i++)
            {
                _eintraege[i].Nummer = i < 10 ? i + 1 : 0;
            }
        }
        if (_app.Tresor is { Offen: true } tresor)
        {
            Schutzheimliste(tresor);
            foreach (var anderer in _eintraege) anderer.Gesperrt = Schutzheim(anderer);
        }
        _app.DoNothing();
    }

    /// <summary>
    /// DialogOffen stays set while the modal editor is open, so the deactivation it causes does not
    /// close the panel; the store is written and the list reloaded only when the dialog is
    /// confirmed with changed text.
    /// </summary>
    private void Umschreiben(Eintrag eintrag)
    {
        var tresor = _app.Tresor;
        if (tresor is null || !tresor.Offen || GesperrtMitHinweis(eintrag)) return;
        var text = tresor.GetEntry(eintrag.Id).Text ?? "";
        DialogOffen = true;
        actionPopup.IsOpen = false;
        try
        {
            var fenster = new Bearbeiten(text) { Owner = this };
            if (fenster.ShowDialog() == true && fenster.Ergebnis != text)
            {
                tresor.UpdateText(eintrag.Id, fenster.Ergebnis);
                LoadEntries();
            }
        }
        finally
        {
            DialogOffen = false;
            Activate();
        }
    }

    /// <summary>
    /// Single-shot tick: the timer is stopped before the query runs.
    /// </summary>
    private void SuchTimerTick(object? sender, EventArgs e)
    {
        _suchTimer.Stop();
        LoadEntries();
    }

    private void SucheGeaendert(object? sender, TextChangedEventArgs e)
    {
        searchPlaceholder.Visibility = searchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _suchTimer.Stop();
        _suchTimer.Start();
    }

    /// <summary>
    /// Ignores Checked events raised before the window has loaded.
    /// </summary>
    private void FilterGewechselt(object? sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            LoadEntries();
        }
    }

    /// <summary>
    /// Focus loss closes the panel unless it is pinned, a drag is running, or an edit dialog is
    /// open.
    /// </summary>
    private void Deaktiviert(object? sender, EventArgs e)
    {
        if (!Festgepinnt && !_ziehtGerade && !DialogOffen)
        {
            ClosePanel();
        }
    }

    /// <summary>
    /// Printable keys typed while the list has focus go to the end of the search text; space is
    /// left alone because it toggles details, and control characters are ignored.
    /// </summary>
    private void TextEingabe(object? sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text) || e.Text == " " || char.IsControl(e.Text[0])) return;
        searchBox.Focus();
        searchBox.AppendText(e.Text);
        searchBox.CaretIndex = searchBox.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// A double click on an entry pastes it as-is; the handler marks the click handled only when it
    /// hit an entry.
    /// </summary>
    private void ListeDoppelklick(object? sender, MouseButtonEventArgs e)
    {
        var eintrag = EintragAus(e.OriginalSource);
        if (eintrag != null)
        {
            e.Handled = true;
            _ = PasteEntryAsync(eintrag, false);
        }
    }

    /// <summary>
    /// Only a press on the bare title bar, not on its child controls, moves a free panel; the move
    /// raises LocationChanged, which stores a fixed position.
    /// </summary>
    private void TitelMausRunter(object? sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, titleBar) && _position is Position.Mouse or Position.Fixed)
        {
            DragMove();
        }
    }

    private void PositionGeaendert(object? sender, EventArgs e)
    {
        FestePositionMerken();
    }

    private void EinstellungenKlick(object? sender, RoutedEventArgs e)
    {
        _app.ShowSettingsWindow();
    }

    private void FestgepinntAn(object? sender, RoutedEventArgs e)
    {
        hintText.Text = Translator.Translate("Festgepinnt · Enter einfügen");
    }

    private void FestgepinntAus(object? sender, RoutedEventArgs e)
    {
        hintText.Text = Translator.Translate("Enter einfügen · Umschalt+Enter als Text");
    }

    private void EinfuegenKlick(object? sender, RoutedEventArgs e)
    {
        if (_unteres is { } eintrag)
        {
            _ = PasteEntryAsync(eintrag, false);
        }
    }

    private void AlsTextKlick(object? sender, RoutedEventArgs e)
    {
        if (_unteres is { } eintrag)
        {
            _ = PasteEntryAsync(eintrag, true);
        }
    }

    private void AnheftenKlick(object? sender, RoutedEventArgs e)
    {
        if (_unteres is { } eintrag)
        {
            AnheftenUmschalten(eintrag);
        }
    }

    private void BearbeitenKlick(object? sender, RoutedEventArgs e)
    {
        if (_unteres is { } eintrag)
        {
            Umschreiben(eintrag);
        }
    }

    private void LoeschenKlick(object? sender, RoutedEventArgs e)
    {
        if (_unteres is { } eintrag)
        {
            Loeschen(eintrag);
        }
    }

    /// <summary>
    /// Runs after the arrow-key selection change and shows details for the newly selected entry
    /// while the popup is open.
    /// </summary>
    private void DetailNachfuehren()
    {
        if (actionPopup.IsOpen && entryListBox.SelectedItem is Eintrag eintrag && !ReferenceEquals(eintrag, _unteres))
        {
            DetailZeigen(eintrag);
        }
    }

    private enum ResizeEdge
    {
        Left,
        Right,
        Top,
        Bottom,
    }

    /// <summary>
    /// Fields follow the Win32 RECT order so GetWindowRect can fill the struct directly.
    /// </summary>
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
