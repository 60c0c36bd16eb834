/*
 * Shows a frozen screenshot in a borderless topmost window where the user drags out a region and
 * draws annotations onto it before copying, saving, opening, pinning or cancelling. Mouse and key
 * events change shared state (selection, drag mode, active tool, the annotation list), then call
 * InvalidateVisual, and the nested canvas's OnRender calls DrawOverlay, which repaints everything
 * from that state each time. The toolbar and sidebar are WPF controls on a layer above the canvas
 * and are rebuilt from scratch whenever the selection or tool state changes. Image-space
 * coordinates (physical pixels of the captured bitmap) are used for all drawing state, while the
 * controls live in device-independent units, so values cross between them by multiplying or
 * dividing by dpiScale. Output paths render only the committed annotations over the cropped image,
 * mark the capture finished and close the window, which writes the current tool sizes back into
 * the settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Annotations;
using App.Distribution;
using Zwischenablage;
using Zwischenablage.Foto;

namespace ClipboardApp;

/// <summary>
/// Der Foto-Editor: friert den ganzen Bildschirm als Bild ein, man wählt einen Ausschnitt und markiert ihn –
/// Pfeile, Kästen, Text, Zähler, Weichzeichner –, alles auf dem eingefrorenen Bild, also live so sichtbar
/// wie es am Ende aussieht.
/// </summary>
public sealed class CaptureOverlay : System.Windows.Window
{
    /// <summary>
    /// Receives the finished image or colour code; every output path calls into it after closing
    /// the window.
    /// </summary>
    private readonly Zwischenablage.App app;
    private readonly Settings settings;
    /// <summary>
    /// The captured image in physical pixels; its pixel grid is the coordinate system for
    /// selection, annotations and mouse positions.
    /// </summary>
    private readonly System.Windows.Media.Imaging.BitmapSource screenImage;
    /// <summary>
    /// Position and size of the captured area on the virtual desktop, in physical pixels; its X/Y
    /// are added to image coordinates to get desktop coordinates.
    /// </summary>
    private readonly System.Windows.Int32Rect screenBounds;
    /// <summary>
    /// Draws the screenshot and all overlay graphics; sits under controlLayer in the same grid
    /// cell.
    /// </summary>
    private readonly OverlayCanvas overlayCanvas = new();
    /// <summary>
    /// Holds the WPF controls (toolbar, sidebar, sidebar toggle, text box), positioned in
    /// device-independent units.
    /// </summary>
    private readonly Canvas controlLayer = new();
    private readonly StackPanel sidebarContent = new();
    private readonly Border sidebar;
    /// <summary>
    /// Maps an exact key plus modifier combination to an action; filled once from the settings in
    /// the constructor.
    /// </summary>
    private readonly Dictionary<(Key, ModifierKeys), Aktion> shortcuts = new();
    /// <summary>
    /// Toolbar buttons by tool, so SelectTool can restyle them without rebuilding the toolbar;
    /// cleared on every rebuild.
    /// </summary>
    private readonly Dictionary<Werkzeug, Button> toolButtons = new();
    /// <summary>
    /// Committed annotations in drawing order; later entries paint over earlier ones, and undo
    /// removes from the end.
    /// </summary>
    private readonly List<AnnotationBase> annotations = new();
    /// <summary>
    /// Annotations removed by undo; cleared as soon as a new annotation is started, so redo only
    /// works right after undo.
    /// </summary>
    private readonly Stack<AnnotationBase> redoStack = new();
    private readonly Stopwatch stopwatch;
    private readonly Color[] palette;
    private readonly SolidColorBrush accentBrush;
    private readonly SolidColorBrush contrastBrush;
    private readonly SolidColorBrush dimBrush;
    /// <summary>
    /// Selected region in image pixels; null until the user drags one out or selects all.
    /// </summary>
    private Rect? selection;
    /// <summary>
    /// The annotation being dragged right now; it is drawn but not part of annotations until the
    /// mouse is released.
    /// </summary>
    private AnnotationBase? currentAnnotation;
    /// <summary>
    /// Null means no tool: clicks inside the selection then move it instead of drawing.
    /// </summary>
    private Werkzeug? activeTool;
    private Color drawColor;
    private int strokeWidth;
    private int fontSize;
    private int counterSize;
    private int pixelSize;
    private int cornerRadius;
    private int markerSize;
    /// <summary>
    /// Index of the handle being dragged, 0 to 7 clockwise from the top-left corner as returned by
    /// GetHandles, or -1.
    /// </summary>
    private int resizeHandle = -1;
    private enum DragMode { Idle, Creating, Moving, Resizing, Drawing }
    private DragMode dragMode;
    private Point dragStart;
    private Point mousePosition;
    /// <summary>
    /// Selection at the moment a move or resize started; the live selection is recomputed from it
    /// plus the total mouse offset, so rounding errors never accumulate.
    /// </summary>
    private Rect dragStartSelection;
    /// <summary>
    /// Physical pixels per device-independent unit, for example 1.5 at 150 % scaling; set in
    /// PositionWindow.
    /// </summary>
    private double dpiScale = 1;
    private bool colorWheelOpen;
    private Point colorWheelCenter;
    /// <summary>
    /// Palette index under the mouse while the colour wheel is open, or -1 when no swatch is close
    /// enough.
    /// </summary>
    private int hoveredColor = -1;
    private string? hint;
    private readonly System.Windows.Threading.DispatcherTimer hintTimer;
    private TextBox? textInput;
    private Point textInputPosition;
    /// <summary>
    /// Set by every path that ends the capture, so CancelCapture only reports a cancel once.
    /// </summary>
    private bool finished;
    private Button? sidebarToggle;
    /// <summary>
    /// True while the window is hidden for the save dialog, so OnWindowDeactivated does not pull it
    /// back to the front.
    /// </summary>
    private bool hiddenForSave;
    private bool showHelp;
    private static readonly Brush iconBrush = FreezeBrush(new SolidColorBrush(Color.FromRgb(201, 207, 218)));
    private static readonly Brush toolbarBackground = FreezeBrush(new SolidColorBrush(Color.FromArgb(242, 26, 30, 38)));
    private static readonly Brush toolbarBorder = FreezeBrush(new SolidColorBrush(Color.FromRgb(46, 52, 64)));
    private Border? toolbar;

    public CaptureOverlay(Zwischenablage.App o, Settings p, System.Windows.Media.Imaging.BitmapSource q, System.Windows.Int32Rect r, System.Diagnostics.Stopwatch uhr)
    {
        app = o;
        settings = p;
        screenImage = q;
        screenBounds = r;
        stopwatch = uhr;
        // Falls back to red when the stored colour string does not parse.
        drawColor = Settings.ParseColor(p.Zeichenfarbe) ?? System.Windows.Media.Colors.Red;
        strokeWidth = p.Staerke;
        fontSize = p.Schriftgroesse;
        counterSize = p.ZaehlerGroesse;
        pixelSize = p.PixelGroesse;
        cornerRadius = p.Eckenradius;
        markerSize = p.MarkerGroesse;
        palette = p.GetPalette();
        accentBrush = new SolidColorBrush(Settings.ParseColor(p.UiFarbe) ?? Color.FromRgb(0x74, 0x00, 0x96));
        accentBrush.Freeze();
        contrastBrush = new SolidColorBrush(Settings.ParseColor(p.KontrastFarbe) ?? Color.FromRgb(0x27, 0x00, 0x32));
        contrastBrush.Freeze();
        dimBrush = new SolidColorBrush(Color.FromArgb((byte)p.Deckkraft, 0, 0, 0));
        dimBrush.Freeze();
        // Each action's configured hotkey string is parsed; actions without a valid hotkey are
        // skipped, and if two actions share one combination the one later in the enum overwrites
        // the earlier entry.
        foreach (Aktion aktion in Enum.GetValues(typeof(Aktion)))
        {
            if (Settings.ParseHotkey(p.GetShortcut(aktion)) is { } v) shortcuts[v] = aktion;
        }

        base.WindowStyle = System.Windows.WindowStyle.None;
        base.ResizeMode = System.Windows.ResizeMode.NoResize;
        base.ShowInTaskbar = false;
        base.Topmost = true;
        base.Background = System.Windows.Media.Brushes.Black;
        base.Title = Translator.Translate("Bildschirmfoto");
        // These WPF properties are in device-independent units while r is in physical pixels;
        // PositionWindow later places the window exactly with SetWindowPos.
        base.Left = r.X;
        base.Top = r.Y;
        base.Width = r.Width;
        base.Height = r.Height;
        base.UseLayoutRounding = true;
        base.FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        overlayCanvas.Owner = this;
        overlayCanvas.Cursor = System.Windows.Input.Cursors.Cross;
        sidebar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 0x1C, 0x1E, 0x24)),
            CornerRadius = new CornerRadius(0, 10, 10, 0),
            Padding = new Thickness(14),
            Width = 250,
            Child = sidebarContent,
            Visibility = System.Windows.Visibility.Collapsed
        };
        SetWhiteForeground(sidebar);
        // Both layers share one grid cell, so the controls on controlLayer float above the painted
        // canvas.
        var raster = new Grid();
        raster.Children.Add(overlayCanvas);
        raster.Children.Add(controlLayer);
        base.Content = raster;
        controlLayer.Children.Add(sidebar);

        // This constructor overload starts the timer immediately, so it is stopped right away and
        // only started by ShowHint.
        hintTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1200), System.Windows.Threading.DispatcherPriority.Normal, OnHintTimerTick, base.Dispatcher);
        hintTimer.Stop();

        // SourceInitialized is the first point where the window handle exists, which
        // PositionWindow needs.
        base.SourceInitialized += OnWindowSourceInitialized;
        base.DpiChanged += OnWindowDpiChanged;
        base.ContentRendered += OnWindowContentRendered;
        overlayCanvas.MouseLeftButtonDown += OnCanvasMouseLeftDown;
        overlayCanvas.MouseMove += OnCanvasMouseMove;
        overlayCanvas.MouseLeftButtonUp += OnCanvasMouseLeftUp;
        overlayCanvas.MouseRightButtonDown += OnCanvasMouseRightDown;
        overlayCanvas.MouseRightButtonUp += OnCanvasMouseRightUp;
        overlayCanvas.MouseWheel += OnCanvasMouseWheel;
        // PreviewKeyDown sees keys before focused child controls do, which is why OnKeyPressed
        // must explicitly let text boxes keep their keys.
        base.PreviewKeyDown += OnKeyPressed;
        base.Closed += OnWindowClosed;
        base.Deactivated += OnWindowDeactivated;
        // The sidebar is still collapsed here, so this returns without building anything;
        // ToggleSidebar fills it later.
        RefreshSidebar();
    }

    private static void SetWhiteForeground(System.Windows.DependencyObject o)
    {
        System.Windows.Documents.TextElement.SetForeground(o, System.Windows.Media.Brushes.White);
    }

    // MARK: - Eingefrorener Bildschirm

    /// <summary>
    /// Legt das Fenster pixelgenau über den Bildschirmbereich, übernimmt die DPI-Skalierung
    /// und baut die Werkzeugleiste neu auf.
    /// </summary>
    private void PositionWindow()
    {
        // Uses physical pixel coordinates from screenBounds, which the WPF Left/Top/Width/Height
        // set in the constructor cannot express exactly on scaled displays; the -1 insert-after
        // handle keeps the window in the topmost band.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        SetWindowPos(handle, new IntPtr(-1), screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height, 0x0010);
        SetWindowPos(handle, new IntPtr(-1), screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height, 0x0010);
        // Read after the window is on its monitor so the scale matches the display it actually
        // covers.
        dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
        overlayCanvas.InvalidateVisual();
        // Toolbar size and position depend on dpiScale, so it is rebuilt after every
        // repositioning.
        BuildToolbar();
    }

    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr v, int x, int y, int breite, int hoehe, uint flags);

    private Point GetImagePoint(System.Windows.Input.MouseEventArgs o)
    {
        // Converts the mouse position from device-independent units to image pixels; at a scale of
        // 1.5 a mouse at 100 units becomes pixel 150.
        var p = o.GetPosition(overlayCanvas);
        return new Point(p.X * dpiScale, p.Y * dpiScale);
    }

    /// <summary>Das Geviert, das der von der Maus getroffene Bildschirm im Bild ausfüllt.</summary>
    private Rect GetScreenArea(Point o)
    {
        // Monitor bounds are converted into image coordinates by subtracting the capture origin;
        // with the capture starting at desktop X = -1920, the monitor at desktop 0 begins at image
        // X = 1920.
        foreach (var e in System.Windows.Forms.Screen.AllScreens)
        {
            var r = e.Bounds;
            var g = new Rect(r.X - screenBounds.X, r.Y - screenBounds.Y, r.Width, r.Height);
            if (g.Contains(o)) return g;
        }
        // A point that lies on no monitor, such as a gap between screens of different sizes, falls
        // back to the whole image.
        return new Rect(0, 0, screenBounds.Width, screenBounds.Height);
    }

    /// <summary>
    /// Tools that start an annotation when pressed on the selection; MoveSelection and the action
    /// tools (copy, save, undo and so on) are not in this list.
    /// </summary>
    private bool IsDrawingTool(Werkzeug? o) => o is
        Werkzeug.Pen or Werkzeug.Line or Werkzeug.Arrow or Werkzeug.Frame or Werkzeug.FilledRectangle or Werkzeug.Circle or Werkzeug.Highlighter or Werkzeug.Pixelate or Werkzeug.Text or Werkzeug.Counter or Werkzeug.Invert;

    // MARK: - Zeichnen

    private void DrawOverlay(System.Windows.Media.DrawingContext o)
    {
        // All following drawing uses image pixels; scaling by 1/dpiScale maps them back onto the
        // device-independent canvas, so one image pixel lands on one screen pixel.
        o.PushTransform(new System.Windows.Media.ScaleTransform(1 / dpiScale, 1 / dpiScale));
        (double x, double y) = (0, 0);
        var bild = new Rect(x, y, screenBounds.Width, screenBounds.Height);
        o.DrawImage(screenImage, bild);
        // Annotations receive the screenshot as well, so effects such as pixelating or inverting
        // can read the pixels beneath them.
        foreach (var form in annotations) form.Render(o, screenImage);
        currentAnnotation?.Render(o, screenImage);

        var ps = dpiScale;
        if (selection is { } r)
        {
            // Subtracting the selection from the full image leaves a frame-shaped geometry, so
            // only the area outside the selection is dimmed.
            var loch = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(bild), new RectangleGeometry(r));
            o.DrawGeometry(dimBrush, null, loch);
            o.DrawRectangle(null, new System.Windows.Media.Pen(accentBrush, 2 * ps), r);

            // Handles are hidden while drawing so they do not cover the annotation being drawn.
            if (dragMode != DragMode.Drawing)
            {
                foreach (var g in GetHandles(r))
                    o.DrawRoundedRectangle(accentBrush, new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1.5 * ps), new Rect(g.X - 4.5 * ps, g.Y - 4.5 * ps, 9 * ps, 9 * ps), 2 * ps, 2 * ps);
            }

            var maße = CreateText($"{(int)r.Width} × {(int)r.Height}", 12 * ps, System.Windows.Media.Brushes.White, true);
            var pos = new Point(r.X, r.Y - maße.Height - 8 * ps);
            // If the size label would stick out above the top of the screen containing the
            // selection, it moves inside the selection's top-left corner instead.
            if (pos.Y < GetScreenArea(r.TopLeft).Top + 2) pos = new Point(r.X + 6 * ps, r.Y + 6 * ps);
            o.DrawRoundedRectangle(contrastBrush, null, new Rect(pos.X, pos.Y, maße.Width + 12 * ps, maße.Height + 4 * ps), 4 * ps, 4 * ps);
            o.DrawText(maße, new Point(pos.X + 6 * ps, pos.Y + 2 * ps));
        }
        else
        {
            o.DrawRectangle(dimBrush, null, bild);   // noch kein Ausschnitt: Bildschirm liegt im Schatten
            if (settings.HilfeZeigen || showHelp) DrawHelp(o);
        }
        // With a selection present the branch above does not draw help, so the full key list
        // requested by F1 is drawn here.
        if (showHelp && selection is not null) DrawHelp(o);

        // The magnifier is shown while no selection exists and while an edge is being placed, the
        // moments where pixel-exact positioning matters.
        if (settings.Lupe && (selection is null || dragMode is DragMode.Creating or DragMode.Resizing)) DrawMagnifier(o);
        // Drawn near the end so the colour wheel and hint appear above the selection and
        // magnifier.
        if (colorWheelOpen) DrawColorWheel(o);

        if (hint is { } hinweis)
        {
            var t = CreateText(hinweis, 13 * ps, System.Windows.Media.Brushes.White, true);
            var p = new Point(mousePosition.X + 18 * ps, mousePosition.Y + 18 * ps);
            o.DrawRoundedRectangle(contrastBrush, null, new Rect(p.X, p.Y, t.Width + 16 * ps, t.Height + 8 * ps), 5 * ps, 5 * ps);
            o.DrawText(t, new Point(p.X + 8 * ps, p.Y + 4 * ps));
        }

        o.Pop();
    }

    /// <summary>
    /// The font weight is SemiBold when r is true; dpiScale is passed as the pixels-per-dip value
    /// for text layout.
    /// </summary>
    private System.Windows.Media.FormattedText CreateText(string o, double p, Brush q, bool r = false) => new(o, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(base.FontFamily, System.Windows.FontStyles.Normal, r ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal), p, q, dpiScale);

    /// <summary>Kurzhilfe als Streifen am oberen Rand, mit F1 die vollständige Tastenübersicht.</summary>
    private void DrawHelp(System.Windows.Media.DrawingContext o)
    {
        var ps = dpiScale;
        // Help is laid out on the monitor under the mouse, not across the whole capture spanning
        // several monitors.
        var pos = GetScreenArea(mousePosition);
        var zeilen = new[]
        {
            (Translator.Translate("Maus ziehen"), Translator.Translate("Ausschnitt wählen")),
            (Translator.Translate("Klick"), Translator.Translate("Farbcode kopieren")),
            (Translator.Translate("Leertaste"), Translator.Translate("Seitenleiste")),
            (Translator.Translate("Rechtsklick"), Translator.Translate("Farbe wählen")),
            (Translator.Translate("Mausrad"), Translator.Translate("Strichstärke")),
            (Translator.Translate("Pfeiltasten"), Translator.Translate("Auswahl verschieben (mit Umschalt: Größe)")),
            ("Enter", Translator.Translate("Kopieren und schließen")),
            (Translator.Translate("Strg + S"), Translator.Translate("Speichern")),
            (Translator.Translate("Strg + C"), Translator.Translate("Kopieren")),
            (Translator.Translate("Strg + Z"), Translator.Translate("Rückgängig")),
            ("Esc", Translator.Translate("Letzten Schritt zurück, danach abbrechen")),
        };

        // Without F1 only the one-line strip is drawn and the method returns; the table of rows is
        // used only by the full panel.
        if (!showHelp)
        {
            var kurz = CreateText(Translator.Translate("Ziehen: Ausschnitt   ·   Klick: Farbcode   ·   Rechtsklick: Farbe   ·   Esc: Abbrechen   ·   F1: alle Tasten"), 12.5 * ps, System.Windows.Media.Brushes.White);
            var breite = kurz.Width + 32 * ps;
            var höhe = kurz.Height + 14 * ps;
            var aktiv = new Rect(pos.X + (pos.Width - breite) / 2, pos.Y + 14 * ps, breite, höhe);
            // liegt die Maus nahe am Streifen, springt er an den unteren Rand.
            var maus = aktiv; maus.Inflate(60 * ps, 60 * ps);
            // The strip is tested against an area enlarged by 60 scaled pixels on every side, so
            // it moves to the bottom before the mouse actually reaches it.
            var lage = maus.Contains(mousePosition) ? new Rect(aktiv.X, pos.Bottom - 14 * ps - höhe - 50 * ps, breite, höhe) : aktiv;
            o.DrawRoundedRectangle(toolbarBackground, new System.Windows.Media.Pen(toolbarBorder, 1 * ps), lage, höhe / 2, höhe / 2);
            o.DrawText(kurz, new Point(lage.X + 16 * ps, lage.Y + 7 * ps));
            return;
        }

        var titel = CreateText(Translator.Translate("Bildschirmfoto – alle Tasten (F1 schließt)"), 18 * ps, System.Windows.Media.Brushes.White, true);
        var mitte = 460 * ps;
        var höheZeile = 24 * ps;
        // Panel height is 60 scaled pixels for the title and margins plus one 24-pixel row per
        // entry, so with eleven rows it is 324 pixels at scale 1.
        var gesamt = 60 * ps + zeilen.Length * höheZeile;
        var rahmen = new Rect(pos.X + (pos.Width - mitte) / 2, pos.Y + (pos.Height - gesamt) / 2, mitte, gesamt);
        o.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(225, 20, 22, 28)), new System.Windows.Media.Pen(accentBrush, 1.5 * ps), rahmen, 12 * ps, 12 * ps);
        o.DrawText(titel, new Point(rahmen.X + 22 * ps, rahmen.Y + 16 * ps));
        for (int i = 0; i < zeilen.Length; i++)
        {
            var y = rahmen.Y + 52 * ps + i * höheZeile;
            o.DrawText(CreateText(zeilen[i].Item1, 13 * ps, new SolidColorBrush(Color.FromRgb(190, 196, 210)), true), new Point(rahmen.X + 22 * ps, y));
            o.DrawText(CreateText(zeilen[i].Item2, 13 * ps, System.Windows.Media.Brushes.White), new Point(rahmen.X + 150 * ps, y));
        }
    }

    private void DrawMagnifier(System.Windows.Media.DrawingContext o)
    {
        var ps = dpiScale;
        // A 15 × 15 pixel neighbourhood is enlarged eightfold into a 120-pixel square.
        var raster = 15;
        var vergrößerung = 8;
        var mx = (int)mousePosition.X;
        var my = (int)mousePosition.Y;
        // The source square is clamped inside the image, so near an edge the cursor pixel is no
        // longer at its centre; with the mouse at X = 3 the square starts at 0 instead of -4.
        var urx = System.Math.Clamp(mx - raster / 2, 0, screenBounds.Width - raster);
        var ury = System.Math.Clamp(my - raster / 2, 0, screenBounds.Height - raster);
        var ausschnitt = new Int32Rect(urx, ury, raster, raster);
        var brg = raster * vergrößerung;
        var umgebung = GetScreenArea(mousePosition);
        // Placed 24 scaled pixels below and right of the cursor, and mirrored to the left or above
        // when it would leave the current monitor.
        var ziel = new Rect(mousePosition.X + 24 * ps, mousePosition.Y + 24 * ps, brg, brg);
        if (ziel.Right > umgebung.Right) ziel.X = mousePosition.X - 24 * ps - brg;
        // The extra 26 pixels upward leave room for the coordinate bar drawn under the magnifier.
        if (ziel.Bottom > umgebung.Bottom) ziel.Y = mousePosition.Y - 24 * ps - brg - 26 * ps;

        var deckung = new System.Windows.Media.Imaging.CroppedBitmap(screenImage, ausschnitt);
        // Nearest-neighbour scaling keeps each source pixel a sharp 8 × 8 block instead of a blur.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(deckung, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        o.PushClip(new RectangleGeometry(ziel, 8 * ps, 8 * ps));
        var lupe = new System.Windows.Media.DrawingGroup();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(lupe, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        using (var k = lupe.Open())
        {
            k.DrawImage(deckung, ziel);
        }
        o.DrawDrawing(lupe);
        // Locates the cursor pixel relative to the clamped source square, so the marker stays on
        // the right pixel even when it is off centre.
        var faden = new Rect(ziel.X + (mx - ausschnitt.X) * vergrößerung, ziel.Y + (my - ausschnitt.Y) * vergrößerung, vergrößerung, vergrößerung);
        o.DrawRectangle(null, new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 1.5), faden);
        o.Pop();
        o.DrawRoundedRectangle(null, new System.Windows.Media.Pen(accentBrush, 2 * ps), ziel, 8 * ps, 8 * ps);

        var farbe = GetPixelColor(mx, my);
        // Coordinates are shown in desktop pixels by adding the capture origin, followed by the
        // colour of the pixel under the cursor.
        var li = CreateText($"{mx + screenBounds.X}, {my + screenBounds.Y}   {Settings.ToHex(farbe)}", 11 * ps, System.Windows.Media.Brushes.White);
        var balken = new Rect(ziel.X, ziel.Bottom + 4 * ps, brg, li.Height + 6 * ps);
        o.DrawRoundedRectangle(contrastBrush, null, balken, 4 * ps, 4 * ps);
        o.DrawRectangle(new SolidColorBrush(farbe), null, new Rect(balken.X + 5 * ps, balken.Y + 4 * ps, 10 * ps, balken.Height - 8 * ps));
        o.DrawText(li, new Point(balken.X + 20 * ps, balken.Y + 3 * ps));
    }

    private void DrawColorWheel(System.Windows.Media.DrawingContext o)
    {
        var ps = dpiScale;
        var ring = 70 * ps;
        var knopf = 15 * ps;
        // A dark disc slightly larger than the ring of swatches, so the wheel stands out from any
        // background.
        o.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, colorWheelCenter, ring + knopf + 6 * ps, ring + knopf + 6 * ps);
        for (int i = 0; i < palette.Length; i++)
        {
            var p = GetWheelPoint(i);
            o.DrawEllipse(new SolidColorBrush(palette[i]), new System.Windows.Media.Pen(i == hoveredColor ? System.Windows.Media.Brushes.White : contrastBrush, i == hoveredColor ? 3 * ps : 1.5 * ps), p, knopf, knopf);
        }
        // The centre shows the current drawing colour.
        o.DrawEllipse(new SolidColorBrush(drawColor), new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 2 * ps), colorWheelCenter, knopf * 0.9, knopf * 0.9);
    }

    private Point GetWheelPoint(int o)
    {
        // Swatches are spread evenly round a circle of 70 scaled pixels, starting at the right and
        // going upward, because a negative angle moves up when Y points down; Max guards against
        // an empty palette.
        var winkel = -2 * Math.PI * o / Math.Max(1, palette.Length);
        return new Point(colorWheelCenter.X + Math.Cos(winkel) * 70 * dpiScale, colorWheelCenter.Y + Math.Sin(winkel) * 70 * dpiScale);
    }

    private Color GetPixelColor(int o, int p)
    {
        // Clamping means a position just outside the image reads the nearest edge pixel instead of
        // failing.
        o = System.Math.Clamp(o, 0, screenBounds.Width - 1);
        p = System.Math.Clamp(p, 0, screenBounds.Height - 1);
        var pixel = new byte[4];
        // Copies exactly one pixel with a 4-byte stride and reads the bytes as blue, green, red,
        // ignoring the fourth byte.
        screenImage.CopyPixels(new Int32Rect(o, p, 1, 1), pixel, 4, 0);
        return Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }

    /// <summary>
    /// Handle order: 0 top-left, 1 top middle, 2 top-right, 3 right middle, 4 bottom-right, 5
    /// bottom middle, 6 bottom-left, 7 left middle; ResizeRect and GetCursor depend on this
    /// numbering.
    /// </summary>
    private static Point[] GetHandles(Rect o) => new[] { o.TopLeft, new Point(o.X + o.Width / 2, o.Y), o.TopRight, new Point(o.Right, o.Y + o.Height / 2), o.BottomRight, new Point(o.X + o.Width / 2, o.Bottom), o.BottomLeft, new Point(o.X, o.Y + o.Height / 2) };

    // MARK: - Eingaben

    private void OnCanvasMouseLeftDown(object o, System.Windows.Input.MouseButtonEventArgs p)
    {
        var punkt = GetImagePoint(p);
        mousePosition = punkt;
        // An open text box is committed on the next click and that click does nothing else, so a
        // click outside the box finishes typing.
        if (textInput is not null) { CommitTextInput(false); return; }

        // Capturing keeps move and up events coming while the drag leaves the window; the capture
        // is released in OnCanvasMouseLeftUp.
        overlayCanvas.CaptureMouse();
        // Double-click copying applies only inside the selection and with no tool active, so
        // double-clicks while drawing still draw.
        if (p.ClickCount == 2 && selection is { } r && r.Contains(punkt) && activeTool is null && settings.DoppelklickKopiert) { RunTool(Werkzeug.Copy); return; }
        if (selection is { } bestehend)
        {
            // Handles are tested before tools, so the selection can still be resized while a
            // drawing tool is active.
            resizeHandle = HitHandle(bestehend, punkt);
            if (resizeHandle is >= 0)
            {
                dragMode = DragMode.Resizing; dragStart = punkt; dragStartSelection = bestehend; SetToolbarVisible(false); return;
            }
            if (IsDrawingTool(activeTool)) { StartAnnotation(punkt); return; }
            // With the MoveSelection tool a press anywhere moves the selection; otherwise only a
            // press inside it does.
            if (bestehend.Contains(punkt) || activeTool == Werkzeug.MoveSelection) { dragMode = DragMode.Moving; dragStart = punkt; dragStartSelection = bestehend; SetToolbarVisible(false); return; }
            if (annotations.Count > 0) return;   // mit Zeichnungen bleibt der Ausschnitt stehen
        }

        // Anything not caught above starts a new selection at the press point, replacing the old
        // one; the toolbar is hidden until the mouse is released.
        dragMode = DragMode.Creating; dragStart = punkt; selection = new Rect(punkt, punkt); SetToolbarVisible(false); overlayCanvas.InvalidateVisual();
    }

    private void StartAnnotation(Point o)
    {
        // Starting anything new clears the redo history.
        redoStack.Clear();
        if (activeTool == Werkzeug.Text) { StartTextInput(o); return; }   // Text entsteht als Eingabefeld, nicht durch Ziehen

        dragMode = DragMode.Drawing;
        // Each tool starts its annotation at the press point; Highlighter width is three times
        // markerSize, Pixelate blocks are at least 3 pixels, and Frame and FilledRectangle use
        // twice the corner radius.
        currentAnnotation = activeTool switch
        {
            Werkzeug.Pen => new FreehandStroke(o) { Farbe = drawColor, Staerke = strokeWidth },
            Werkzeug.Line => new ArrowAnnotation(o) { Farbe = drawColor, Staerke = strokeWidth },
            Werkzeug.Arrow => new ArrowAnnotation(o) { Farbe = drawColor, Staerke = strokeWidth, MitPfeil = true },
            Werkzeug.Highlighter => new ArrowAnnotation(o) { Farbe = drawColor, Staerke = markerSize * 3, Marker = true },
            Werkzeug.Frame => new ShapeAnnotation(o) { Farbe = drawColor, Staerke = strokeWidth, Form = Form.Frame, Radius = cornerRadius * 2 },
            Werkzeug.FilledRectangle => new ShapeAnnotation(o) { Farbe = drawColor, Staerke = strokeWidth, Form = Form.FilledRectangle, Radius = cornerRadius * 2 },
            Werkzeug.Circle => new ShapeAnnotation(o) { Farbe = drawColor, Staerke = strokeWidth, Form = Form.Circle },
            Werkzeug.Pixelate => new ShapeAnnotation(o) { Form = Form.Pixelated, Block = Math.Max(3, pixelSize * 5) },
            Werkzeug.Invert => new ShapeAnnotation(o) { Form = Form.Inverted },
            Werkzeug.Counter => new NumberMarker(o) { Farbe = drawColor, Wert = NextNumber(), Groesse = counterSize, Rand = settings.ZaehlerRand },
            _ => null
        };
        // dragMode stays Drawing even if no annotation was created, so the mouse-up handler still
        // ends the drag.
        overlayCanvas.InvalidateVisual();
    }

    private void OnCanvasMouseMove(object o, System.Windows.Input.MouseEventArgs p)
    {
        var punkt = GetImagePoint(p);
        mousePosition = punkt;
        var umschalt = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
        var strg = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        // While the colour wheel is open the mouse only chooses the swatch closest to it within 18
        // scaled pixels; selection and drawing are left alone.
        if (colorWheelOpen)
        {
            hoveredColor = -1;
            var nächste = 18 * dpiScale;
            for (int i = 0; i < palette.Length; i++)
            {
                var abstand = (GetWheelPoint(i) - punkt).Length;
                if (abstand < nächste) { nächste = abstand; hoveredColor = i; }
            }
            overlayCanvas.InvalidateVisual();
            return;
        }

        switch (dragMode)
        {
            case DragMode.Creating:
                // Rect built from two points is normalised, so dragging up or left from the start
                // point still gives a positive size.
                selection = ClampToScreen(new Rect(dragStart, punkt));
                break;
            case DragMode.Moving:
                var d = punkt - dragStart;
                var r = dragStartSelection;
                // Clamping the position keeps the whole selection inside the image while keeping
                // its size; a 300-pixel-wide selection in a 1920-pixel image can move to X from 0
                // to 1620.
                r.X = System.Math.Clamp(r.X + d.X, 0, screenBounds.Width - r.Width);
                r.Y = System.Math.Clamp(r.Y + d.Y, 0, screenBounds.Height - r.Height);
                selection = r;
                break;
            case DragMode.Resizing:
                // Ctrl keeps the aspect ratio at corners and Shift resizes symmetrically about the
                // centre; the result is then cropped to the image and rounded.
                selection = ClampToScreen(ResizeRect(dragStartSelection, resizeHandle, punkt - dragStart, strg, umschalt));
                break;
            case DragMode.Drawing:
                // Shift is passed on so the annotation can apply its own constrained mode.
                currentAnnotation?.UpdatePoint(punkt, umschalt);
                break;
            default:
                // With no drag in progress only the cursor shape is updated for what lies under
                // the mouse.
                overlayCanvas.Cursor = GetCursor(punkt);
                break;
        }
        overlayCanvas.InvalidateVisual();
    }

    private void OnCanvasMouseLeftUp(object o, System.Windows.Input.MouseButtonEventArgs p)
    {
        overlayCanvas.ReleaseMouseCapture();
        var vorher = dragMode;
        // dragMode is reset before the cases below so the toolbar built at the end is shown again.
        dragMode = DragMode.Idle;
        if (vorher == DragMode.Drawing && currentAnnotation is not null)
        {
            // Shapes narrower or lower than 2 pixels, usually from a plain click, are dropped;
            // number markers are exempt because a click is how they are placed.
            if (currentAnnotation is ShapeAnnotation f && (f.GetBounds(false).Width < 2 || f.GetBounds(false).Height < 2) && currentAnnotation is not NumberMarker)
            {
                // zu kleine Formen werden verworfen
            }
            else
            {
                // With numbering on, each kept frame, filled rectangle or circle takes the next
                // number in the shared sequence with counters.
                if (currentAnnotation is ShapeAnnotation nummerierbar && (nummerierbar.Form is Form.FilledRectangle or Form.Frame or Form.Circle) && settings.FormenNummerieren)
                    nummerierbar.Nummer = NextNumber();
                annotations.Add(currentAnnotation);
            }
            currentAnnotation = null;
        }
        if (vorher == DragMode.Creating && selection is { } s)
        {
            // A selection under 3 pixels in either direction counts as a click and is removed.
            if (s.Width < 3 || s.Height < 3)
            {
                selection = null;
                // ein ganz kurzer Klick ohne Auswahl kopiert den Farbcode unter dem Mauszeiger
                if (settings.KlickKopiertFarbe && annotations.Count == 0 && LicenseManager.Plus)
                {
                    // The colour is read at the press point, and the window closes before the
                    // colour code is handed to the app.
                    var farbe = Settings.ToHex(GetPixelColor((int)dragStart.X, (int)dragStart.Y));
                    finished = true;
                    base.Close();
                    app.CopyColorText(farbe, settings);
                    return;
                }
            }
        }
        // After a real selection is made, Plus users get the Frame tool selected automatically so
        // they can draw right away.
        if (vorher == DragMode.Creating && selection is { } fertig && fertig.Width >= 3 && fertig.Height >= 3 && activeTool is null && LicenseManager.Plus)
            activeTool = Werkzeug.Frame;
        // Rebuilt here so the toolbar follows the selection's final position and size.
        BuildToolbar();
        overlayCanvas.Cursor = GetCursor(mousePosition);
        overlayCanvas.InvalidateVisual();
    }

    /// <summary>
    /// Next number is one more than the count of counters plus numbered shapes; with two counters
    /// and one numbered frame the next is 4, and undoing the last one makes its number free again.
    /// </summary>
    private int NextNumber() => annotations.Count(o => (o is NumberMarker) || (o is ShapeAnnotation ss && ss.Nummer > 0)) + 1;

    private void OnCanvasMouseRightDown(object o, System.Windows.Input.MouseButtonEventArgs p)
    {
        // Rechtsklick öffnet den Farbkranz um die Maus.
        colorWheelOpen = true;
        colorWheelCenter = GetImagePoint(p);
        hoveredColor = -1;
        // Capture ensures the right-button release arrives even if the mouse leaves the window, so
        // the wheel always closes.
        overlayCanvas.CaptureMouse();
        overlayCanvas.InvalidateVisual();
    }

    private void OnCanvasMouseRightUp(object o, System.Windows.Input.MouseButtonEventArgs p)
    {
        overlayCanvas.ReleaseMouseCapture();
        // Releasing away from every swatch closes the wheel without changing the colour.
        if (hoveredColor >= 0)
        {
            drawColor = palette[hoveredColor];
            RefreshSidebar();
        }
        colorWheelOpen = false;
        overlayCanvas.InvalidateVisual();
    }

    private void OnCanvasMouseWheel(object o, System.Windows.Input.MouseWheelEventArgs p)
    {
        // Only the sign of the wheel delta is used, so each notch changes the size by exactly one
        // step.
        int richtung = p.Delta > 0 ? 1 : -1;
        AdjustSize(richtung);
    }

    /// <summary>Mausrad: stellt die Größe des gewählten Werkzeugs ein – Schrift, Marker, Zähler, Pixel,
    /// Eckenradius –, sonst die Strichstärke.</summary>
    private void AdjustSize(int o)
    {
        string meldung;
        switch (activeTool)
        {
            case Werkzeug.Text:
                // Font size moves in steps of 2 within 6 to 200; the other sizes below move in
                // steps of 1 within their own limits.
                fontSize = System.Math.Clamp(fontSize + o * 2, 6, 200);
                meldung = Translator.FormatText("Schriftgröße {0}", new object[] { fontSize });
                // The open text box grows live; its size is in device-independent units, hence the
                // division.
                if (textInput is not null) textInput.FontSize = fontSize / dpiScale;
                break;
            case Werkzeug.Highlighter:
                markerSize = System.Math.Clamp(markerSize + o, 1, 100);
                meldung = Translator.FormatText("Markerbreite {0}", new object[] { markerSize });
                break;
            case Werkzeug.Counter:
                counterSize = System.Math.Clamp(counterSize + o, 1, 20);
                meldung = Translator.FormatText("Größe {0}", new object[] { counterSize });
                break;
            case Werkzeug.Pixelate:
                pixelSize = System.Math.Clamp(pixelSize + o, 1, 50);
                meldung = Translator.FormatText("Pixelgröße {0}", new object[] { pixelSize });
                break;
            // Only the filled rectangle adjusts the corner radius; the Frame tool falls through to
            // stroke width.
            case Werkzeug.FilledRectangle:
                cornerRadius = System.Math.Clamp(cornerRadius + o, 0, 50);
                meldung = Translator.FormatText("Eckenradius {0}", new object[] { cornerRadius });
                break;
            default:
                strokeWidth = System.Math.Clamp(strokeWidth + o, 1, 100);
                meldung = Translator.FormatText("Strichstärke {0}", new object[] { strokeWidth });
                break;
        }
        ShowHint(meldung);
        RefreshSidebar();
    }

    private void ShowHint(string o)
    {
        hint = o;
        // Stopping before starting restarts the 1.2-second countdown, so a new hint stays visible
        // for the full time.
        hintTimer.Stop();
        hintTimer.Start();
        overlayCanvas.InvalidateVisual();
    }

    private Rect ClampToScreen(Rect o)
    {
        // The selection is cut to the image; a result entirely outside becomes a zero-size
        // rectangle at the origin, otherwise all four values are rounded to whole pixels.
        o.Intersect(new Rect(0, 0, screenBounds.Width, screenBounds.Height));
        return o.IsEmpty ? new Rect(0, 0, 0, 0) : new Rect(System.Math.Round(o.X), System.Math.Round(o.Y), System.Math.Round(o.Width), System.Math.Round(o.Height));
    }

    private int HitHandle(Rect o, Point p)
    {
        var g = GetHandles(o);
        // Returns the first handle within 9 scaled pixels, so on a very small selection the
        // lower-numbered handle wins.
        for (int i = 0; i < g.Length; i++)
            if ((g[i] - p).Length <= 9 * dpiScale) return i;
        return -1;
    }

    private static Rect ResizeRect(Rect o, int p, System.Windows.Vector q, bool r, bool s)
    {
        // Works on edges rather than position and size: each flag says which edges the dragged
        // handle moves.
        var (x1, y1, x2, y2) = (o.Left, o.Top, o.Right, o.Bottom);
        var loFest = p is 0 or 6 or 7;   // links
        var roFest = p is 2 or 3 or 4;   // rechts
        var oFest = p is 0 or 1 or 2;    // oben
        var uFest = p is 4 or 5 or 6;    // unten

        // With s (Shift) the opposite edge moves the other way by the same amount, so the
        // rectangle grows or shrinks about its centre.
        if (loFest) { x1 += q.X; if (s) x2 -= q.X; }
        if (roFest) { x2 += q.X; if (s) x1 -= q.X; }
        if (oFest) { y1 += q.Y; if (s) y2 -= q.Y; }
        if (uFest) { y2 += q.Y; if (s) y1 -= q.Y; }

        // Building from two points normalises the rectangle, so dragging an edge past the opposite
        // one flips it instead of producing a negative size.
        var neu = new Rect(new Point(x1, y1), new Point(x2, y2));
        // Since | binds tighter than &&, this reads (left or right) and (top or bottom), which is
        // only true for the four corner handles; example: 200 × 100 dragged at the bottom-right by
        // (50, 10) with Ctrl gives 250 × 125 with the top edge fixed.
        if (r && o.Height > 0 && loFest | roFest && oFest | uFest)   // Seitenverhältnis halten, nur an den Ecken
        {
            var format = o.Width / o.Height;
            var höhe = neu.Width / format;
            // When a top handle is dragged the bottom edge stays fixed and the height is taken off
            // the top; otherwise the top edge stays fixed.
            neu = oFest ? new Rect(neu.X, neu.Bottom - höhe, neu.Width, höhe) : new Rect(neu.X, neu.Y, neu.Width, höhe);
        }
        return neu;
    }

    private Cursor GetCursor(Point o)
    {
        if (selection is not { } r) return System.Windows.Input.Cursors.Cross;
        var g = HitHandle(r, o);
        // Diagonal cursors for the corners, vertical for the top and bottom middles, horizontal
        // for the side middles.
        if (g >= 0) return g switch { 0 or 4 => System.Windows.Input.Cursors.SizeNWSE, 2 or 6 => System.Windows.Input.Cursors.SizeNESW, 1 or 5 => System.Windows.Input.Cursors.SizeNS, _ => System.Windows.Input.Cursors.SizeWE };
        if (IsDrawingTool(activeTool)) return activeTool == Werkzeug.Text ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Cross;
        // Outside the selection a press would start a new one, hence the crosshair; inside, or
        // with MoveSelection anywhere, the move cursor.
        if (!r.Contains(o) && activeTool != Werkzeug.MoveSelection) return System.Windows.Input.Cursors.Cross;
        return System.Windows.Input.Cursors.SizeAll;
    }

    /// <summary>
    /// Text entsteht in einem echten TextBox-Steuerelement.
    /// Enter setzt eine neue Zeile, Escape verwirft den Text.
    /// </summary>
    private void StartTextInput(Point o)
    {
        textInputPosition = o;
        // Font size is converted to device-independent units so the typed text matches the size it
        // will have when drawn into the image.
        var feld = new TextBox
        {
            FontSize = fontSize / dpiScale,
            Foreground = new SolidColorBrush(drawColor),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            MinWidth = 40,
            AcceptsReturn = true,
            CaretBrush = new SolidColorBrush(drawColor),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        };
        textInput = feld;
        // The box is shifted a few units up and left to make up for its border, so the text starts
        // near the click point.
        Canvas.SetLeft(textInput, o.X / dpiScale - 3);
        Canvas.SetTop(textInput, o.Y / dpiScale - 2);
        controlLayer.Children.Add(textInput);
        // Focus is set in a queued call at Input priority, once the newly added box can accept
        // focus.
        base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(FocusTextInput));
    }

    /// <summary>
    /// With o true the typed text is discarded; otherwise non-blank text becomes a TextAnnotation
    /// in image pixels at the click position.
    /// </summary>
    private void CommitTextInput(bool o = false)
    {
        if (textInput is null) return;
        var text = textInput.Text;
        // The box is removed before the annotation is added, so the text is not shown twice in the
        // next repaint.
        controlLayer.Children.Remove(textInput);
        textInput = null;
        if (!o && text.Trim().Length > 0) annotations.Add(new TextAnnotation(new(textInputPosition.X + 2 * dpiScale, textInputPosition.Y)) { Farbe = drawColor, Groesse = fontSize, Inhalt = text });
        // Focus returns to the window so the overlay's shortcuts work again.
        System.Windows.Input.Keyboard.Focus(this);
        overlayCanvas.InvalidateVisual();
    }

    // MARK: - Tasten

    private void OnKeyPressed(object o, System.Windows.Input.KeyEventArgs p)
    {
        // Keys pressed with Alt arrive as Key.System, with the real key in SystemKey.
        var taste = p.Key == Key.System ? p.SystemKey : p.Key;
        var modifikatoren = System.Windows.Input.Keyboard.Modifiers;
        if (textInput is not null)
        {
            // Im Eingabefeld gehören die Tasten dem Feld – nur Escape verwirft, und das Kürzel
            // zum Abwählen des Werkzeugs übernimmt den Text.
            if (taste == Key.Escape) { CommitTextInput(true); p.Handled = true; return; }
            if (shortcuts.TryGetValue((taste, modifikatoren), out var fa) && fa is Aktion.FinishTool)
            {
                CommitTextInput(false);
                p.Handled = true;
            }
            return;
        }
        // Keys aimed at a text box, such as the sidebar's colour field, are left alone entirely.
        if (p.OriginalSource is TextBox) return;   // Farbfeld der Seitenleiste: die Tasten gehören dem Feld

        if (taste == System.Windows.Input.Key.F1) { p.Handled = true; showHelp = !showHelp; overlayCanvas.InvalidateVisual(); return; }   // Bedienhilfe
        // Escape undoes one layer at a time: close help, close the wheel, drop the shape being
        // drawn, undo the last annotation, and only with nothing left cancel the capture.
        if (taste == System.Windows.Input.Key.Escape)
        {
            p.Handled = true;
            if (showHelp) { showHelp = false; overlayCanvas.InvalidateVisual(); return; }
            if (colorWheelOpen) { colorWheelOpen = false; overlayCanvas.InvalidateVisual(); return; }
            if (dragMode == DragMode.Drawing && currentAnnotation is not null) { currentAnnotation = null; dragMode = DragMode.Idle; overlayCanvas.ReleaseMouseCapture(); overlayCanvas.InvalidateVisual(); return; }
            if (annotations.Count > 0) { RunTool(Werkzeug.Undo); ShowHint(Translator.Translate("Letzter Schritt entfernt")); return; }
            CancelCapture();
            return;
        }
        // Lookup needs the exact modifier combination; unmapped keys are not marked handled and
        // continue through normal routing.
        if (!shortcuts.TryGetValue((taste, modifikatoren), out var aktion)) return;   // durchlassen
        p.Handled = true;
        ExecuteAction(aktion);
    }

    /// <summary>
    /// Tool actions change the active tool, command actions run at once, and the Move, Grow and
    /// size actions shift or resize the selection by one pixel.
    /// </summary>
    private void ExecuteAction(Aktion o)
    {
        switch (o)
        {
            case Aktion.Pen: SelectTool(Werkzeug.Pen); break;
            case Aktion.Line: SelectTool(Werkzeug.Line); break;
            case Aktion.Arrow: SelectTool(Werkzeug.Arrow); break;
            case Aktion.Frame: SelectTool(Werkzeug.Frame); break;
            case Aktion.FilledRectangle: SelectTool(Werkzeug.FilledRectangle); break;
            case Aktion.Circle: SelectTool(Werkzeug.Circle); break;
            case Aktion.Highlighter: SelectTool(Werkzeug.Highlighter); break;
            case Aktion.Text: SelectTool(Werkzeug.Text); break;
            case Aktion.Pixelate: SelectTool(Werkzeug.Pixelate); break;
            case Aktion.Counter: SelectTool(Werkzeug.Counter); break;
            case Aktion.Invert: SelectTool(Werkzeug.Invert); break;
            case Aktion.MoveSelection: SelectTool(Werkzeug.MoveSelection); break;
            case Aktion.Undo: RunTool(Werkzeug.Undo); break;
            case Aktion.Redo: RunTool(Werkzeug.Redo); break;
            case Aktion.Copy: RunTool(Werkzeug.Copy); break;
            case Aktion.Save: RunTool(Werkzeug.Save); break;
            case Aktion.Close: case Aktion.Cancel: CancelCapture(); break;
            case Aktion.OpenWith: RunTool(Werkzeug.OpenWith); break;
            case Aktion.Pin: RunTool(Werkzeug.Pin); break;
            case Aktion.Thicker: AdjustSize(1); break;
            case Aktion.Thinner: AdjustSize(-1); break;
            case Aktion.Accept: RunTool(Werkzeug.Accept); break;
            case Aktion.FinishTool: SelectTool((Werkzeug?)null); break;
            case Aktion.SelectAll:
                // Selecting all makes the selection the whole captured image across every monitor.
                selection = new Rect(0, 0, screenBounds.Width, screenBounds.Height);   // alles wählen
                BuildToolbar();
                break;
            case Aktion.ToggleSidebar: ToggleSidebar(); break;
            case Aktion.PickColor:
                drawColor = GetPixelColor((int)mousePosition.X, (int)mousePosition.Y);
                ShowHint(Translator.FormatText("Farbe {0}", new object[] { Settings.ToHex(drawColor) ?? "" }));
                RefreshSidebar();
                break;   // Farbe unter der Maus übernehmen, von der Tastatur aus
            case Aktion.MoveUp: MoveSelection(0, -1); break;
            case Aktion.MoveDown: MoveSelection(0, 1); break;
            case Aktion.MoveLeft: MoveSelection(-1, 0); break;
            case Aktion.MoveRight: MoveSelection(1, 0); break;
            // GrowUp moves the top edge up one pixel and adds one to the height, so the bottom
            // edge stays put; GrowLeft does the same on the left.
            case Aktion.GrowUp: MoveSelection(0, -1, 0, 1); break;
            case Aktion.GrowDown: MoveSelection(0, 0, 0, 1); break;
            case Aktion.GrowLeft: MoveSelection(-1, 0, 1, 0); break;
            case Aktion.GrowRight: MoveSelection(0, 0, 1, 0); break;
            // Taller, Shorter, Narrower and Wider change both opposite edges by one pixel each,
            // keeping the centre in place.
            case Aktion.Taller: MoveSelection(0, -1, 0, 2); break;
            case Aktion.Shorter: MoveSelection(0, 1, 0, -2); break;
            case Aktion.Narrower: MoveSelection(1, 0, -2, 0); break;
            case Aktion.Wider: MoveSelection(-1, 0, 2, 0); break;
        }
        overlayCanvas.InvalidateVisual();
    }

    /// <summary>Verschiebt den Ausschnitt um (<paramref name="o"/>/<paramref name="p"/>) und ändert seine Größe
    /// um (<paramref name="q"/>/<paramref name="r"/>), solange er im Bild bleibt.</summary>
    private void MoveSelection(int o, int p, int q = 0, int r = 0)
    {
        if (selection is not { } aktuell) return;
        // Width and height never drop below 1 pixel.
        var neu = new Rect(aktuell.X + o, aktuell.Y + p, System.Math.Max(1, aktuell.Width + q), System.Math.Max(1, aktuell.Height + r));
        // A step that would push any edge outside the image is refused as a whole instead of being
        // cropped.
        if (neu.X < 0 || neu.Y < 0 || neu.Right > screenBounds.Width || neu.Bottom > screenBounds.Height) return;   // nichts ragt nach draußen
        selection = neu;
        BuildToolbar();
    }

    // MARK: - Werkzeuge

    private void SelectTool(Werkzeug? o)
    {
        // An unavailable tool only shows a hint; the active tool stays as it was.
        if (o is { } w && !IsToolAvailable(w)) { ShowHint(Translator.Translate("Nur in Clipstead Plus")); return; }
        // Typed text is committed before switching so it is not lost with the old tool.
        if (textInput is not null) CommitTextInput(false);
        // Choosing the tool that is already active turns it off; passing null always leaves no
        // tool active.
        activeTool = activeTool == o ? null : o;
        // Buttons are restyled in place; their templates bind the background, so the highlight
        // shows without rebuilding the toolbar.
        foreach (var (art, knopf) in toolButtons)
        {
            knopf.Background = art == activeTool ? accentBrush : System.Windows.Media.Brushes.Transparent;
            knopf.Foreground = art == activeTool ? System.Windows.Media.Brushes.White : iconBrush;
        }
        overlayCanvas.Cursor = GetCursor(mousePosition);
        // The tool name is shown as a hint at the mouse so the change is visible even with the
        // toolbar hidden.
        if (activeTool is { } mitteilung) ShowHint(MenuLabels.ToolLabels[mitteilung]);
        RefreshSidebar();
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared by the static fields and every button.
    /// </summary>
    private static Brush FreezeBrush(Brush o)
    {
        o.Freeze();
        return o;
    }

    /// <summary>Gruppe eines Werkzeugs in der Leiste; zwischen den Gruppen steht ein Trennstrich.</summary>
    private static int GetToolGroup(Werkzeug o) => o switch
    {
        Werkzeug.Pen or Werkzeug.Line or Werkzeug.Arrow or Werkzeug.Highlighter or Werkzeug.Text => 0,
        Werkzeug.Frame or Werkzeug.FilledRectangle or Werkzeug.Circle or Werkzeug.Pixelate or Werkzeug.Counter or Werkzeug.Invert => 1,
        Werkzeug.MoveSelection or Werkzeug.Undo or Werkzeug.Redo or Werkzeug.Thicker or Werkzeug.Thinner => 2,
        _ => 3
    };

    private void SetToolbarVisible(bool o)
    {
        // Does nothing while no toolbar exists.
        if (toolbar is not null) toolbar.Visibility = o ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void BuildToolbar()
    {
        // Every call throws away the old toolbar, its button map and the sidebar toggle and builds
        // them again from the current state.
        if (toolbar is not null)
        {
            controlLayer.Children.Remove(toolbar);
            toolbar = null;
        }
        toolButtons.Clear();
        if (sidebarToggle is not null)
        {
            controlLayer.Children.Remove(sidebarToggle);
            sidebarToggle = null;
        }

        // Without a selection at least 3 pixels wide no toolbar is shown; the old one has already
        // been removed above.
        if (selection is not { } r || r.Width < 3) return;
        var ps = dpiScale;
        var umfeld = GetScreenArea(new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
        // Limiting the width to the selection's monitor makes the buttons wrap into several rows
        // instead of running off the screen.
        var reihe = new WrapPanel { MaxWidth = umfeld.Width / ps - 40 };
        int vorher = -1;
        // OrderBy is stable, so buttons keep their configured order within each group.
        foreach (Werkzeug o in settings.Knoepfe.OrderBy(GetToolGroup))
        {
            var gruppe = GetToolGroup(o);
            if (vorher >= 0 && gruppe != vorher)
                reihe.Children.Add(new Border { Width = 1, Height = 22, Background = toolbarBorder, Margin = new Thickness(6, 6, 6, 6) });
            vorher = gruppe;
            var knopf = CreateToolButton(o);
            reihe.Children.Add(knopf);
            toolButtons[o] = knopf;
        }
        // The numbering toggle always comes last, after its own separator, whatever buttons are
        // configured.
        reihe.Children.Add(new Border { Width = 1, Height = 22, Background = toolbarBorder, Margin = new Thickness(6, 6, 6, 6) });
        reihe.Children.Add(CreateNumberingButton());
        toolbar = new Border
        {
            Background = toolbarBackground,
            BorderBrush = toolbarBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(5),
            Child = reihe,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45 }
        };
        // Measuring with unlimited space gives the toolbar's natural size in device-independent
        // units, which is converted to image pixels for placement.
        toolbar.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var bg = toolbar.DesiredSize.Width * ps;
        var hg = toolbar.DesiredSize.Height * ps;
        var abstand = 10 * ps;
        var y = r.Bottom + abstand;
        // Below the selection if it fits on the monitor, otherwise above it.
        if (y + hg > umfeld.Bottom) y = r.Top - abstand - hg;
        if (y < umfeld.Top) y = r.Bottom - abstand - hg;   // passt weder unter noch über die Auswahl: innen an den unteren Rand
        // The Max keeps the upper bound at least as large as the lower one when the toolbar is
        // wider than the monitor, because Math.Clamp throws if min exceeds max.
        var x = System.Math.Clamp(r.X + r.Width / 2 - bg / 2, umfeld.Left + abstand, System.Math.Max(umfeld.Left + abstand, umfeld.Right - abstand - bg));   // auf dem Bildschirm der Auswahl bleiben
        // Canvas positions are in device-independent units, so the image-pixel values are divided
        // by the scale again.
        Canvas.SetLeft(toolbar, x / ps);
        Canvas.SetTop(toolbar, y / ps);
        controlLayer.Children.Add(toolbar);
        if (settings.SeitenleistenKnopf)
        {
            sidebarToggle = new Button { Width = 14, Height = 54, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = Translator.Translate("Seitenleiste (Leertaste)"), Focusable = false, Template = CreateRoundedTemplate(new CornerRadius(0, 7, 7, 0)), Background = toolbarBackground, Content = new System.Windows.Controls.TextBlock { Text = "›", Foreground = iconBrush, FontSize = 15, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } };
            sidebarToggle.Click += OnSidebarToggleClick;
            Canvas.SetLeft(sidebarToggle, umfeld.Left / ps);
            // Subtracting 27, half the button's 54-unit height, centres the tab vertically on the
            // monitor's left edge.
            Canvas.SetTop(sidebarToggle, (umfeld.Top + umfeld.Height / 2) / ps - 27);
            controlLayer.Children.Add(sidebarToggle);
        }
    }

    private static System.Windows.Controls.ControlTemplate CreateToolButtonTemplate()
    {
        var ct = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        // The border is named so the hover trigger below can target it by name.
        var rand = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border), "rand");
        // Binding to the button's Background lets SelectTool's highlight colour show through this
        // custom template.
        rand.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        rand.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(7));
        rand.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(1));
        rand.SetValue(System.Windows.Controls.Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
        var glyph = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        glyph.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        glyph.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        rand.AppendChild(glyph);
        ct.VisualTree = rand;
        // Hovering only changes the border colour, leaving the background free to show the active
        // state.
        var unter = new System.Windows.Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        unter.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 82, 98)), "rand"));
        ct.Triggers.Add(unter);
        return ct;
    }

    /// <summary>Eine schlichte Knopfvorlage mit wählbarem Eckenradius, ohne Hover-Rahmen.</summary>
    private static System.Windows.Controls.ControlTemplate CreateRoundedTemplate(CornerRadius o)
    {
        // Plain template: the background comes from the button, with the given corner radius and
        // no hover effect.
        var ct = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
        var rand = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        rand.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        rand.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, o);
        var glyph = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        glyph.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        glyph.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        rand.AppendChild(glyph);
        ct.VisualTree = rand;
        return ct;
    }

    private Button CreateToolButton(Werkzeug o)
    {
        var aktion = GetToolAction(o);
        // Tools without a matching action get no shortcut text in the tooltip.
        var tasten = aktion is { } va ? settings.GetShortcut(va) : "";
        var an = o == activeTool;
        var schalter = new Button { Width = 34, Height = 34, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false, Margin = new Thickness(1), Background = an ? accentBrush : System.Windows.Media.Brushes.Transparent, Foreground = an ? System.Windows.Media.Brushes.White : iconBrush, Template = CreateToolButtonTemplate(), ToolTip = (MenuLabels.ToolLabels[o] + (tasten.Length > 0 ? "  (" + Settings.FormatKeyNames(tasten) + ")" : "")) + (IsToolAvailable(o) ? "" : "  · " + Translator.Translate("Nur in Clipstead Plus")) };
        schalter.Opacity = IsToolAvailable(o) ? 1 : 0.35;   // gedimmt: nur in der Plus-Ausgabe
        var zeichnung = ToolIcons.CreateIcon(o, iconBrush);
        // The icon's fill or stroke, whichever it uses, is bound to the button's Foreground, so
        // SelectTool recolours the icon by setting Foreground.
        if (zeichnung.Fill is not null) zeichnung.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("Foreground") { Source = schalter });
        else zeichnung.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = schalter });
        schalter.Content = zeichnung;
        // Drawing tools and MoveSelection are toggled on and off; every other button runs its
        // command at once.
        schalter.Click += (_, _) => { if (IsDrawingTool(o) || o == Werkzeug.MoveSelection) SelectTool(o); else RunTool(o); };
        return schalter;
    }

    private Button CreateNumberingButton()
    {
        var schalter = new Button { Width = 34, Height = 34, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false, Margin = new Thickness(1), Template = CreateToolButtonTemplate() };
        var zeichnung = ToolIcons.CreateIconPath("", false, iconBrush);
        zeichnung.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = schalter });
        schalter.Content = zeichnung;
        // Refreshes colours and tooltip from the current numbering setting; called at creation and
        // after each click.
        void Ton()
        {
            var an = settings.FormenNummerieren;
            schalter.Background = an ? accentBrush : System.Windows.Media.Brushes.Transparent;
            schalter.Foreground = an ? System.Windows.Media.Brushes.White : iconBrush;
            schalter.ToolTip = Translator.Translate("Formen nummerieren") + (an ? "  (" + Translator.Translate("an") + ")" : "  (" + Translator.Translate("aus") + ")");
        }
        Ton();
        // Without Plus the button is dimmed and its tooltip replaced, and the click below only
        // shows a hint.
        if (!LicenseManager.Plus) { schalter.Opacity = 0.35; schalter.ToolTip = Translator.Translate("Formen nummerieren") + "  · " + Translator.Translate("Nur in Clipstead Plus"); }
        schalter.Click += (_, _) =>
        {
            if (!LicenseManager.Plus) { ShowHint(Translator.Translate("Nur in Clipstead Plus")); return; }
            // The setting is changed on the shared settings object itself, and NextNumber is
            // applied to shapes as they are finished.
            settings.FormenNummerieren = !settings.FormenNummerieren;
            Ton();
            ShowHint(settings.FormenNummerieren ? Translator.Translate("Formen werden nummeriert") : Translator.Translate("Formen werden nicht nummeriert"));
        };
        return schalter;
    }

    /// <summary>Welche Aktion zu einem Werkzeug gehört – ihr Tastenkürzel steht im Tooltip.</summary>
    private static Aktion? GetToolAction(Werkzeug o) => o switch
    {
        Werkzeug.Pen => Aktion.Pen,
        Werkzeug.Line => Aktion.Line,
        Werkzeug.Arrow => Aktion.Arrow,
        Werkzeug.Frame => Aktion.Frame,
        Werkzeug.FilledRectangle => Aktion.FilledRectangle,
        Werkzeug.Circle => Aktion.Circle,
        Werkzeug.Highlighter => Aktion.Highlighter,
        Werkzeug.MoveSelection => Aktion.MoveSelection,
        Werkzeug.Undo => Aktion.Undo,
        Werkzeug.Copy => Aktion.Copy,
        Werkzeug.Save => Aktion.Save,
        Werkzeug.Close => Aktion.Close,
        Werkzeug.OpenWith => Aktion.OpenWith,
        Werkzeug.Pixelate => Aktion.Pixelate,
        Werkzeug.Redo => Aktion.Redo,
        Werkzeug.Pin => Aktion.Pin,
        Werkzeug.Text => Aktion.Text,
        Werkzeug.Counter => Aktion.Counter,
        Werkzeug.Thicker => Aktion.Thicker,
        Werkzeug.Thinner => Aktion.Thinner,
        Werkzeug.Invert => Aktion.Invert,
        Werkzeug.Accept => Aktion.Accept,
        _ => null
    };

    private void ToggleSidebar()
    {
        sidebar.Visibility = sidebar.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        var p = GetScreenArea(mousePosition);
        // The sidebar is placed on the left edge of the monitor under the mouse, 60 units below
        // its top.
        Canvas.SetLeft(sidebar, p.Left / dpiScale);
        Canvas.SetTop(sidebar, p.Top / dpiScale + 60);
        RefreshSidebar();
    }

    private void RefreshSidebar()
    {
        // While collapsed nothing is built; everything is rebuilt from scratch each time it is
        // visible, so no control keeps stale state.
        if (sidebar.Visibility != System.Windows.Visibility.Visible) return;

        sidebarContent.Children.Clear();
        sidebarContent.Children.Add(new System.Windows.Controls.TextBlock { Text = activeTool is { } werkzeug ? MenuLabels.ToolLabels[werkzeug] : Translator.Translate("Kein Werkzeug"), FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });

        sidebarContent.Children.Add(new System.Windows.Controls.TextBlock { Text = Translator.Translate("Farbe"), Opacity = 0.7, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });
        var reihe = new WrapPanel();
        foreach (var farbe in palette)
        {
            var knopf = new Button { Width = 26, Height = 26, Margin = new Thickness(0, 0, 6, 6), Background = new SolidColorBrush(farbe), Focusable = false, Cursor = System.Windows.Input.Cursors.Hand, Template = CreateRoundedTemplate(new CornerRadius(13)) };
            // A white dot marks the swatch equal to the current drawing colour.
            if (farbe == drawColor) knopf.Content = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = System.Windows.Media.Brushes.White };
            knopf.Click += (_, _) => { drawColor = farbe; RefreshSidebar(); };
            reihe.Children.Add(knopf);
        }
        sidebarContent.Children.Add(reihe);

        var textfeld = new TextBox { Text = Settings.ToHex(drawColor) ?? "", Margin = new Thickness(0, 4, 0, 12), Padding = new Thickness(6, 4, 6, 4), Background = new SolidColorBrush(Color.FromRgb(45, 48, 56)), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), CaretBrush = System.Windows.Media.Brushes.White };
        // Enter applies the colour only if it parses, then returns keyboard focus to the window so
        // shortcuts work again; other keys go to the text box.
        textfeld.KeyDown += (_, e) => { if (e.Key != System.Windows.Input.Key.Enter) return; if (Settings.ParseColor(textfeld.Text.Trim()) is { } eingabe) { drawColor = eingabe; RefreshSidebar(); } System.Windows.Input.Keyboard.Focus(this); e.Handled = true; };
        sidebarContent.Children.Add(textfeld);

        var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var minus = CreateSidebarButton("−"); minus.Click += (_, _) => AdjustSize(-1);
        var plus = CreateSidebarButton("+"); plus.Click += (_, _) => AdjustSize(1);
        DockPanel.SetDock(minus, System.Windows.Controls.Dock.Left);
        DockPanel.SetDock(plus, System.Windows.Controls.Dock.Right);
        zeile.Children.Add(minus);
        zeile.Children.Add(plus);
        zeile.Children.Add(new System.Windows.Controls.TextBlock { Text = GetSizeLabel(), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        sidebarContent.Children.Add(zeile);

        var auge = CreateSidebarButton(Translator.Translate("Farbe vom Bildschirm nehmen (G)"));
        auge.Width = double.NaN;
        // This button only tells the user how to pick a colour; the colour is taken by the
        // PickColor action at the mouse position.
        auge.Click += (_, _) => ShowHint(Translator.Translate("Maus auf die Farbe und G drücken"));
        sidebarContent.Children.Add(auge);
    }

    private string GetSizeLabel()
    {
        // Shows the same size that AdjustSize changes for the active tool, so the sidebar label
        // and the − and + buttons match.
        return activeTool switch
        {
            Werkzeug.Text => Translator.FormatText("Schriftgröße {0}", new object[] { fontSize }),
            Werkzeug.Highlighter => Translator.FormatText("Markerbreite {0}", new object[] { markerSize }),
            Werkzeug.Counter => Translator.FormatText("Größe {0}", new object[] { counterSize }),
            Werkzeug.Pixelate => Translator.FormatText("Pixelgröße {0}", new object[] { pixelSize }),
            Werkzeug.FilledRectangle => Translator.FormatText("Eckenradius {0}", new object[] { cornerRadius }),
            _ => Translator.FormatText("Strichstärke {0}", new object[] { strokeWidth })
        };
    }

    private Button CreateSidebarButton(string o)
    {
        return new Button { Content = new System.Windows.Controls.TextBlock { Text = o, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(10, 4, 10, 4) }, Background = accentBrush, Focusable = false, Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 32, Template = CreateRoundedTemplate(new CornerRadius(6)) };
    }

    // MARK: - Übergeben

    /// <summary>
    /// Rendert den Ausschnitt samt aller eingezeichneten Teile als fertiges Bild.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource RenderResult()
    {
        // Without a selection the whole captured image is rendered.
        var r = selection ?? new Rect(0, 0, screenBounds.Width, screenBounds.Height);
        // Width and height are truncated to whole pixels and kept at least 1.
        var (x, y, b, h) = ((int)r.X, (int)r.Y, System.Math.Max(1, (int)r.Width), System.Math.Max(1, (int)r.Height));

        var zeichner = new System.Windows.Media.DrawingVisual();
        using (var zeichnen = zeichner.RenderOpen())
        {
            // Shifting by the selection's top-left corner moves it to the origin, so the bitmap of
            // size b × h holds exactly the selection.
            zeichnen.PushTransform(new System.Windows.Media.TranslateTransform(-x, -y));
            zeichnen.DrawImage(screenImage, new Rect(0, 0, screenBounds.Width, screenBounds.Height));
            // Only committed annotations are rendered; the dimming, handles, labels and any shape
            // still being dragged are left out of the result.
            foreach (var form in annotations) form.Render(zeichnen, screenImage);
            zeichnen.Pop();
        }

        // At 96 DPI one drawing unit is one bitmap pixel, so the result has the selection's exact
        // pixel size.
        var mal = new System.Windows.Media.Imaging.RenderTargetBitmap(b, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        mal.Render(zeichner);
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(mal, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Converted from premultiplied to straight alpha and frozen, so the image can be handed on
        // after the window closes.
        bgra.Freeze();
        return bgra;
    }

    private static bool IsToolAvailable(Werkzeug o) =>
        LicenseManager.Plus || o == Werkzeug.MoveSelection || (int)o is >= 10 and <= 12;

    private void RunTool(Werkzeug o)
    {
        if (!IsToolAvailable(o)) { ShowHint(Translator.Translate("Nur in Clipstead Plus")); return; }
        switch (o)
        {
            case Werkzeug.Undo:
                // Undo first discards pending typed text and only removes an annotation when no
                // text box is open.
                if (textInput is not null) CommitTextInput(true);
                else if (annotations.Count > 0) { redoStack.Push(annotations[^1]); annotations.RemoveAt(annotations.Count - 1); }
                break;
            case Werkzeug.Redo:
                if (redoStack.Count > 0) annotations.Add(redoStack.Pop());
                break;
            case Werkzeug.Thicker:
                AdjustSize(1);
                break;
            case Werkzeug.Thinner:
                AdjustSize(-1);
                break;
            case Werkzeug.Close: CancelCapture(); return;
            default:
                // Output commands need a selection; without one only a hint is shown and the
                // window stays open.
                if (selection is null) { ShowHint(Translator.Translate("Erst einen Ausschnitt wählen")); return; }
                CommitTextInput(false);   // getippter Text kommt mit ins Bild
                var bild = RenderResult();
                // Set before closing, so the cancel balloon in CancelCapture is never shown for
                // these paths.
                finished = true;
                switch (o)
                {
                    case Werkzeug.Copy:
                    case Werkzeug.Accept:
                        base.Close();
                        app.CopyImageToClipboard(bild, settings);
                        break;
                    case Werkzeug.Save:
                        hiddenForSave = true;
                        base.Hide();   // verhindert, dass sich das Fenster beim Deaktivieren wieder nach vorn holt
                        app.SaveImageToFile(bild, settings, !settings.OrdnerFest);
                        base.Close();
                        break;
                    case Werkzeug.OpenWith:
                        base.Close();
                        app.OpenScreenshotInViewer(bild);
                        break;
                    case Werkzeug.Pin:
                        // The position is read before closing, and the pinned window is placed in
                        // desktop coordinates by adding the capture origin.
                        var wo = selection.Value;
                        base.Close();
                        new PinnedImageWindow(bild, (int)wo.X + screenBounds.X, (int)wo.Y + screenBounds.Y, accentBrush, settings.AnheftenGlatt).Show();
                        break;
                }
                return;
        }
        overlayCanvas.InvalidateVisual();
    }

    /// <summary>
    /// Abbrechen: meldet den Abbruch auf Wunsch und schließt das Fenster.
    /// </summary>
    private void CancelCapture()
    {
        // The balloon is shown only the first time, and only when the setting asks for it.
        if (!finished && settings.MeldungAbbruch) app.ShowBalloon(Translator.Translate("Bildschirmfoto abgebrochen"), "");
        finished = true;
        base.Close();
    }

    private void SaveToolSettings()
    {
        // Runs on every close, including cancels, so the last tool sizes and colour are kept in
        // the settings object; errors are logged and do not stop the close.
        try
        {
            settings.Zeichenfarbe = Settings.ToHex(drawColor);
            settings.Staerke = strokeWidth;
            settings.Schriftgroesse = fontSize;
            settings.ZaehlerGroesse = counterSize;
            settings.PixelGroesse = pixelSize;
            settings.Eckenradius = cornerRadius;
            settings.MarkerGroesse = markerSize;
        }
        catch (Exception ex) { Logger.LogError("FotoMerken", ex); }
    }

    // MARK: - Ereignisse

    private void OnHintTimerTick(object? o, System.EventArgs p)
    {
        // One-shot: the timer stops itself so the hint disappears once, until ShowHint starts it
        // again.
        hintTimer.Stop();
        hint = null;
        overlayCanvas.InvalidateVisual();
    }

    private void OnWindowSourceInitialized(object? o, System.EventArgs p) => PositionWindow();
    /// <summary>
    /// Repositioning is queued instead of run inside the DPI event.
    /// </summary>
    private void OnWindowDpiChanged(object o, DpiChangedEventArgs p) => base.Dispatcher.BeginInvoke(new Action(PositionWindow));

    private void OnWindowContentRendered(object? o, System.EventArgs p)
    {
        base.Activate();
        base.Focus();
        System.Windows.Input.Keyboard.Focus(this);
        // Logs the time from the passed stopwatch until the overlay has first been rendered.
        if (stopwatch is not null) Logger.LogMeasurement("foto_sichtbar_ms", stopwatch.Elapsed.TotalMilliseconds);
    }

    private void OnWindowClosed(object? o, System.EventArgs p) => SaveToolSettings();

    private void OnWindowDeactivated(object? o, System.EventArgs p)
    {
        // Taking activation back keeps the overlay in front and receiving keys; skipped once it is
        // hidden for the save dialog.
        if (IsVisible && !hiddenForSave) base.Activate();
    }

    private void FocusTextInput()
    {
        textInput?.Focus();
        System.Windows.Input.Keyboard.Focus(textInput);
    }

    private void OnSidebarToggleClick(object o, System.Windows.RoutedEventArgs p) => ToggleSidebar();

    /// <summary>
    /// A bare element whose only job is to call back into the window's DrawOverlay whenever it is
    /// invalidated.
    /// </summary>
    private sealed class OverlayCanvas : System.Windows.FrameworkElement
    {
        public CaptureOverlay? Owner;
        protected override void OnRender(System.Windows.Media.DrawingContext o) => Owner?.DrawOverlay(o);
    }
}
