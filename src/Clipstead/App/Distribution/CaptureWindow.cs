/*
 * Freezes the desktop into one full-window screenshot and lets the user drag and adjust a
 * selection, draw annotations on it, then copy, save, open, pin or cancel the result. Mouse and
 * key handlers change shared state (selection, dragMode, currentTool, annotations, sizes) and then
 * call InvalidateVisual. The nested CanvasView then repaints everything through RenderOverlay. All
 * geometry is kept in screenshot pixels relative to the window's top-left, and WPF element
 * positions are converted with dpiScale in both directions. The toolbar and sidebar are WPF
 * elements on an overlay Canvas: the toolbar is rebuilt when the selection changes, and the
 * sidebar when tool, colour or size change. On close, the current colour and sizes are written
 * back into the settings object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Annotations;
using ClipboardApp;
using Zwischenablage.Foto;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace App.Distribution;

/// <summary>
/// Der Bildschirm friert ein: du ziehst einen Ausschnitt, kopierst ihn direkt, sicherst ihn
/// oder malst vorher noch etwas darauf. Mausrad ändert die Strichstärke, Leertaste öffnet
/// die Seitenleiste, F1 zeigt alle Tasten.
/// </summary>
public sealed class CaptureWindow : Window
{
    /// <summary>
    /// Receives the finished image or colour text; each output path in RunCommand and the
    /// click-to-copy-colour path close this window around the hand-over.
    /// </summary>
    private readonly Zwischenablage.App app;
    /// <summary>
    /// Shared settings object: read for defaults, palette and shortcuts, and written by
    /// RememberSettings and the numbering button, so those changes outlive this window.
    /// </summary>
    private readonly Settings options;
    /// <summary>
    /// Frozen desktop image that everything is drawn on; annotations render against it and
    /// GetPixelColor reads it as 4 bytes per pixel in blue, green, red, alpha order.
    /// </summary>
    private readonly BitmapSource screenshot;
    /// <summary>
    /// Desktop area in device pixels that both the window and the screenshot cover; internal
    /// coordinates are relative to its top-left, and its X and Y are added back wherever absolute
    /// desktop positions are shown or used.
    /// </summary>
    private readonly Int32Rect bounds;

    private readonly CanvasView canvasView = new CanvasView();
    private readonly Canvas overlay = new Canvas();
    private readonly Border sidebar;
    private readonly StackPanel sidebarPanel = new StackPanel();

    /// <summary>
    /// Maps an exact key plus modifier set to an action; a press with extra modifiers does not
    /// match, so Ctrl+Shift+S is not Ctrl+S.
    /// </summary>
    private readonly Dictionary<(Key, ModifierKeys), Aktion> shortcuts = new();
    /// <summary>
    /// Filled by BuildToolbar so SelectTool can recolour the active button without rebuilding the
    /// toolbar.
    /// </summary>
    private readonly Dictionary<Werkzeug, Button> toolButtons = new();

    /// <summary>Die fertigen Malungen.</summary>
    private readonly List<AnnotationBase> annotations = new();
    /// <summary>
    /// Annotations removed by Undo, most recent on top; Redo pops from here, and starting any new
    /// annotation clears it.
    /// </summary>
    private readonly Stack<AnnotationBase> redoStack = new();

    private readonly Stopwatch stopwatch;

    /// <summary>
    /// Colours for the right-click wheel and the sidebar swatches; its index order also sets each
    /// colour's place on the wheel.
    /// </summary>
    private readonly System.Windows.Media.Color[] palette;
    private readonly SolidColorBrush accentBrush;
    private readonly SolidColorBrush contrastBrush;
    private readonly SolidColorBrush dimBrush;

    /// <summary>Das gewählte Rechteck, in Pixeln des Originals.</summary>
    private Rect? selection;
    /// <summary>
    /// Annotation being dragged right now; it is drawn live but only moved into annotations on
    /// mouse-up, so RenderResult never includes an unfinished one.
    /// </summary>
    private AnnotationBase? currentAnnotation;

    private Werkzeug? currentTool;
    private System.Windows.Media.Color drawColor;

    /// <summary>
    /// Per-tool sizes, starting from the settings and changed by ChangeSize, which clamps each to
    /// its own range.
    /// </summary>
    private int strokeWidth;
    private int textSize;
    private int counterSize;
    private int pixelSize;
    private int cornerRadius;
    private int markerSize;

    private DragMode dragMode = DragMode.Idle;
    private int activeHandle = -1;           // welcher Griff am Rechteck gezogen wird
    /// <summary>
    /// Where the current drag began and the selection at that moment; moves and resizes are
    /// computed from these plus the total mouse offset, not step by step.
    /// </summary>
    private Point dragStart, mousePosition;
    private Rect dragStartRect;

    /// <summary>
    /// Device pixels per DIP, read in PlaceWindow; mouse positions are multiplied by it and WPF
    /// element positions and font sizes are divided by it.
    /// </summary>
    private double dpiScale = 1;

    /// <summary>
    /// True only while the right button is held; colorWheelCenter is the press point and
    /// hoveredColor is a palette index, or -1 when no dot is near the mouse.
    /// </summary>
    private bool colorWheelOpen;
    private Point colorWheelCenter;
    private int hoveredColor = -1;
    /// <summary>
    /// Clears toastText 1200 ms after the last ShowToast; restarting it on each toast keeps the
    /// newest message up for the full time.
    /// </summary>
    private readonly DispatcherTimer toastTimer;
    private string? toastText;

    /// <summary>
    /// On-screen TextBox while the Text tool is typing; while it is not null, clicks and most keys
    /// are routed to committing or discarding it.
    /// </summary>
    private TextBox? textInput;
    private Point textInputPosition;

    /// <summary>true, wenn der Ausschnitt bereits kopiert wurde oder vom Nutzer verworfen wurde – dann keine Abbruchmeldung.</summary>
    private bool finished;
    private Button? sidebarToggle;

    /// <summary>
    /// Set just before hiding for a save so HandleDeactivated does not pull the hidden window back
    /// to the front during that call.
    /// </summary>
    private bool hiddenForSave;

    /// <summary>
    /// F1 toggle: when true, RenderOverlay draws the full key table instead of the short hint bar.
    /// </summary>
    private bool showAllKeys;
    private Border? toolbar;

    /// <summary>
    /// Static brushes are frozen so they can be shared by every button and drawing call without
    /// change tracking.
    /// </summary>
    private static readonly Brush iconBrush = Frozen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xc9, 0xcf, 0xda)));
    private static readonly Brush panelBrush = Frozen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xf2, 0x1a, 0x1e, 0x26)));
    private static readonly Brush separatorBrush = Frozen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2e, 0x34, 0x40)));

    public CaptureWindow(Zwischenablage.App app, Settings options, BitmapSource screenshot, Int32Rect bounds, Stopwatch uhr)
    {
        this.app = app;
        this.options = options;
        this.screenshot = screenshot;
        this.bounds = bounds;
        stopwatch = uhr;

        // Colour options that fail to parse fall back to fixed defaults instead of failing the
        // window.
        drawColor = Settings.ParseColor(options.Zeichenfarbe) ?? Colors.Red;
        strokeWidth = options.Staerke;
        textSize = options.Schriftgroesse;
        counterSize = options.ZaehlerGroesse;
        pixelSize = options.PixelGroesse;
        cornerRadius = options.Eckenradius;
        markerSize = options.MarkerGroesse;
        palette = options.GetPalette();
        accentBrush = new SolidColorBrush(Settings.ParseColor(options.UiFarbe) ?? System.Windows.Media.Color.FromRgb(0x74, 0x00, 0x96));
        accentBrush.Freeze();
        contrastBrush = new SolidColorBrush(Settings.ParseColor(options.KontrastFarbe) ?? System.Windows.Media.Color.FromRgb(0x27, 0x00, 0x32));
        contrastBrush.Freeze();
        dimBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)options.Deckkraft, 0, 0, 0));
        dimBrush.Freeze();

        // Every Aktion is looked up once; an action whose hotkey string does not parse gets no
        // entry, and when two actions share a combination the one later in enum order wins.
        foreach (Aktion action in Enum.GetValues(typeof(Aktion)))
        {
            if (Settings.ParseHotkey(options.GetShortcut(action)) is { } keys) shortcuts[keys] = action;
        }

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Title = Localizer.Translate("Bildschirmfoto");
        // These WPF values are in DIPs; PlaceWindow later sets the exact pixel bounds once a
        // window handle exists.
        Left = bounds.X;
        Top = bounds.Y;
        Width = bounds.Width;
        Height = bounds.Height;
        UseLayoutRounding = true;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");

        // CanvasView renders nothing itself; it calls back into RenderOverlay on this window.
        canvasView.Host = this;
        canvasView.Cursor = Cursors.Cross;

        sidebar = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xeb, 0x1c, 0x1e, 0x24)),
            CornerRadius = new System.Windows.CornerRadius(0, 10, 10, 0),
            Padding = new Thickness(14),
            Width = 250,
            Child = sidebarPanel,
            Visibility = Visibility.Collapsed,
        };
        // Inherited foreground, so plain TextBlocks in the sidebar are white without setting each
        // one.
        SetWhiteForeground(sidebar);

        var root = new Grid();
        root.Children.Add(canvasView);
        root.Children.Add(overlay);
        Content = root;

        overlay.Children.Add(sidebar);

        // This DispatcherTimer constructor starts the timer immediately, so it is stopped until
        // the first toast.
        toastTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1200), DispatcherPriority.Normal, HandleToastTimerTick, Dispatcher);
        toastTimer.Stop();

        // SourceInitialized fires once the window handle exists, which PlaceWindow needs for
        // SetWindowPos.
        SourceInitialized += HandleSourceInitialized;
        DpiChanged += HandleDpiChanged;
        ContentRendered += HandleContentRendered;

        canvasView.MouseLeftButtonDown += HandleMouseLeftButtonDown;
        canvasView.MouseMove += HandleMouseMove;
        canvasView.MouseLeftButtonUp += HandleMouseLeftButtonUp;
        canvasView.MouseRightButtonDown += HandleMouseRightButtonDown;
        canvasView.MouseRightButtonUp += HandleMouseRightButtonUp;
        canvasView.MouseWheel += HandleMouseWheel;
        PreviewKeyDown += HandlePreviewKeyDown;
        Closed += HandleClosed;
        Deactivated += HandleDeactivated;

        // The sidebar starts collapsed, so this returns at once; it builds for real after
        // ToggleSidebar shows it.
        BuildSidebar();
    }

    /// <summary>
    /// Sets the inherited text foreground on the given element so descendants without their own
    /// colour render white.
    /// </summary>
    private static void SetWhiteForeground(DependencyObject element)
    {
        System.Windows.Documents.TextElement.SetForeground(element, Brushes.White);
    }

    /// <summary>
    /// Puts the window exactly over bounds and then refreshes everything that depends on dpiScale.
    /// </summary>
    private void PlaceWindow()
    {
        // Only valid after SourceInitialized; both callers run at that point or later.
        nint handle = new WindowInteropHelper(this).Handle;

        // SetWindowPos takes device pixels, so the window matches bounds exactly even where the
        // DIP values set in the constructor would be scaled.
        SetWindowPos(handle, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0010);
        SetWindowPos(handle, new IntPtr(-1), bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0010);

        // Read after the window is placed; the canvas repaint and the toolbar rebuilt below both
        // use the new value.
        dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        canvasView.InvalidateVisual();

        BuildToolbar();
    }

    // ---------------------------------------------------------------- Zeichnen

    private Point GetPixelPosition(MouseEventArgs e)
    {
        // WPF reports the mouse in DIPs; multiplying by dpiScale gives screenshot pixels, e.g.
        // (100, 40) at a scale of 1.5 becomes (150, 60).
        Point position = e.GetPosition(canvasView);

        return new Point(position.X * dpiScale, position.Y * dpiScale);
    }

    /// <summary>Das Bildschirmrechteck (in Fenster-Pixeln), auf dem der Punkt liegt.</summary>
    private Rect GetScreenRect(Point point)
    {
        // Screen.Bounds are desktop pixels; subtracting the window origin shifts them into window
        // pixels, e.g. with bounds starting at (-1920, 0) a monitor at (0, 0) maps to X 1920.
        foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
        {
            System.Drawing.Rectangle area = screen.Bounds;

            var rect = new Rect(area.X - bounds.X, area.Y - bounds.Y, area.Width, area.Height);
            if (rect.Contains(point)) return rect;
        }

        // A point on no monitor, such as one between differently sized screens, falls back to the
        // whole window.
        return new Rect(0, 0, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// True for tools that create an annotation when pressed inside a selection; MoveSelection and
    /// the command tools are excluded, so their clicks select or move instead.
    /// </summary>
    private bool IsDrawingTool(Werkzeug? tool)
    {
        if (tool is Werkzeug.Pen or Werkzeug.Line or Werkzeug.Arrow or
            Werkzeug.Frame or Werkzeug.FilledRectangle or Werkzeug.Circle or
            Werkzeug.Highlighter or Werkzeug.Pixelate or Werkzeug.Text or
            Werkzeug.Counter or Werkzeug.Invert)
            return true;

        return false;
    }

    private void RenderOverlay(DrawingContext dc)
    {
        // Everything below is drawn in screenshot pixels; scaling by 1/dpiScale maps them onto
        // DIPs, which is why fixed UI sizes are multiplied by scale to keep their on-screen size.
        dc.PushTransform(new ScaleTransform(1 / dpiScale, 1 / dpiScale));

        var full = new Rect(0, 0, bounds.Width, bounds.Height);
        dc.DrawImage(screenshot, full);

        // Annotations draw over the screenshot before the dimming, so the dim layer also covers
        // any drawn parts that lie outside the selection.
        foreach (AnnotationBase annotation in annotations)
            annotation.Render(dc, screenshot);

        currentAnnotation?.Render(dc, screenshot);

        double scale = dpiScale;
        if (selection is { } sel)
        {
            // Dims only the area outside the selection, leaving the chosen part at full
            // brightness.
            var outside = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(sel));
            dc.DrawGeometry(dimBrush, null, outside);

            dc.DrawRectangle(null, new Pen(accentBrush, 2 * scale), sel);

            // Handles are hidden while an annotation is being drawn so they do not get in the way
            // of the drawing near the edges.
            if (dragMode != DragMode.Drawing)
                foreach (Point handle in GetHandles(sel))
                    dc.DrawRoundedRectangle(accentBrush, new Pen(Brushes.White, 1.5 * scale), new Rect(handle.X - 4.5 * scale, handle.Y - 4.5 * scale, 9 * scale, 9 * scale), 2 * scale, 2 * scale);

            // Shows the selection size in screenshot pixels, truncated to whole numbers.
            FormattedText sizeText = CreateText($"{(int)sel.Width} × {(int)sel.Height}", 12 * scale, Brushes.White, true);
            Point labelPosition = new Point(sel.X, sel.Y - sizeText.Height - 8 * scale);
            // When the label would stick out above the top of the monitor holding the selection's
            // top-left corner, it moves inside the selection instead.
            if (labelPosition.Y < GetScreenRect(sel.TopLeft).Top + 2) labelPosition = new Point(sel.X + 6 * scale, sel.Y + 6 * scale);
            dc.DrawRoundedRectangle(contrastBrush, null, new Rect(labelPosition.X, labelPosition.Y, sizeText.Width + 12 * scale, sizeText.Height + 4 * scale), 4 * scale, 4 * scale);
            dc.DrawText(sizeText, new Point(labelPosition.X + 6 * scale, labelPosition.Y + 2 * scale));
        }
        else
        {
            dc.DrawRectangle(dimBrush, null, full);

            // Without a selection the short hint or full table appears if help is enabled in the
            // options; once a selection exists only F1 shows it, through the check below.
            if (options.HilfeZeigen || showAllKeys)
                DrawHelp(dc);
        }

        if (showAllKeys && selection is not null)
            DrawHelp(dc);

        // The magnifier only appears while a selection is being dragged out or resized, and only
        // when it is enabled in the options.
        if (options.Lupe && selection is not null && dragMode is DragMode.Selecting or DragMode.Resizing)
            DrawMagnifier(dc);

        if (colorWheelOpen)
            DrawColorWheel(dc);

        // The toast follows the mouse, offset down and right so it does not cover the cursor.
        if (toastText is { } toast)
        {
            FormattedText toastFormatted = CreateText(toast, 13 * scale, Brushes.White, true);
            Point toastPosition = new Point(mousePosition.X + 18 * scale, mousePosition.Y + 18 * scale);
            dc.DrawRoundedRectangle(contrastBrush, null, new Rect(toastPosition.X, toastPosition.Y, toastFormatted.Width + 16 * scale, toastFormatted.Height + 8 * scale), 5 * scale, 5 * scale);
            dc.DrawText(toastFormatted, new Point(toastPosition.X + 8 * scale, toastPosition.Y + 4 * scale));
        }

        // Matches the single PushTransform at the top; anything drawn after this would be in DIPs
        // again.
        dc.Pop();
    }

    private FormattedText CreateText(string text, double size, Brush brush, bool bold = false)
    {
        // Text is drawn inside RenderOverlay's inverse scale, so sizes are given in pixels;
        // dpiScale is passed as pixels per DIP for glyph rounding.
        return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, brush, dpiScale);
    }

    /// <summary>Was die Maus am Bildschirmfoto kann (F1).</summary>
    private void DrawHelp(DrawingContext dc)
    {
        // Draws either a one-line hint bar at the top of the monitor under the mouse or, when
        // showAllKeys is set, a centred table of every row below.
        double scale = dpiScale;
        Rect screen = GetScreenRect(mousePosition);
        (string, string)[] rows = new (string, string)[]
        {
            (Localizer.Translate("Maus ziehen"), Localizer.Translate("Ausschnitt wählen")),
            (Localizer.Translate("Klick"), Localizer.Translate("Farbcode kopieren")),
            (Localizer.Translate("Leertaste"), Localizer.Translate("Seitenleiste")),
            (Localizer.Translate("Rechtsklick"), Localizer.Translate("Farbe wählen")),
            (Localizer.Translate("Mausrad"), Localizer.Translate("Strichstärke")),
            (Localizer.Translate("Pfeiltasten"), Localizer.Translate("Auswahl verschieben (mit Umschalt: Größe)")),
            ("Enter", Localizer.Translate("Kopieren und schließen")),
            (Localizer.Translate("Strg + S"), Localizer.Translate("Speichern")),
            (Localizer.Translate("Strg + C"), Localizer.Translate("Kopieren")),
            (Localizer.Translate("Strg + Z"), Localizer.Translate("Rückgängig")),
            ("Esc", Localizer.Translate("Letzten Schritt zurück, danach abbrechen")),
        };

        if (!showAllKeys)
        {
            FormattedText hint = CreateText(Localizer.Translate("Ziehen: Ausschnitt   ·   Klick: Farbcode   ·   Rechtsklick: Farbe   ·   Esc: Abbrechen   ·   F1: alle Tasten"), 12.5 * scale, Brushes.White, false);
            double hintWidth = hint.Width + 32 * scale;
            double hintHeight = hint.Height + 14 * scale;
            Rect topBox = new Rect(screen.X + (screen.Width - hintWidth) / 2, screen.Y + 14 * scale, hintWidth, hintHeight);

            Rect nearBox = topBox;
            nearBox.Inflate(60 * scale, 60 * scale);
            // When the mouse is within 60 scaled pixels of the top bar, the hint jumps to the
            // bottom of the monitor so it never sits under the cursor.
            Rect hintBox = nearBox.Contains(mousePosition) ? new Rect(topBox.X, screen.Bottom - 14 * scale - hintHeight - 50 * scale, hintWidth, hintHeight) : topBox;

            dc.DrawRoundedRectangle(panelBrush, new Pen(separatorBrush, 1 * scale), hintBox, hintHeight / 2, hintHeight / 2);
            dc.DrawText(hint, new Point(hintBox.X + 16 * scale, hintBox.Y + 7 * scale));
            return;
        }

        FormattedText heading = CreateText(Localizer.Translate("Bildschirmfoto – alle Tasten (F1 schließt)"), 18 * scale, Brushes.White, true);
        // The table height grows with the rows: with eleven rows at scale 1 it is 60 + 11 × 24 =
        // 324 pixels.
        double boxWidth = 460 * scale, rowHeight = 24 * scale, boxHeight = 60 * scale + rows.Length * rowHeight;
        Rect box = new Rect(screen.X + (screen.Width - boxWidth) / 2, screen.Y + (screen.Height - boxHeight) / 2, boxWidth, boxHeight);

        dc.DrawRoundedRectangle(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xe1, 20, 22, 28)), new Pen(accentBrush, 1.5 * scale), box, 12 * scale, 12 * scale);
        dc.DrawText(heading, new Point(box.X + 22 * scale, box.Y + 16 * scale));

        for (int row = 0; row < rows.Length; row++)
        {
            double rowTop = box.Y + 52 * scale + row * rowHeight;
            // Key names in the left column are bold and grey-blue; descriptions start at a fixed
            // 150 scaled pixels so both columns line up.
            dc.DrawText(CreateText(rows[row].Item1, 13 * scale, new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xbe, 0xc4, 0xd2)), true), new Point(box.X + 22 * scale, rowTop));
            dc.DrawText(CreateText(rows[row].Item2, 13 * scale, Brushes.White), new Point(box.X + 150 * scale, rowTop));
        }
    }

    /// <summary>
    /// Shows the 15 × 15 pixels around the mouse enlarged 8 times, a frame on the exact pixel under
    /// the cursor, and its desktop coordinates and hex colour.
    /// </summary>
    private void DrawMagnifier(DrawingContext dc)
    {
        double scale = dpiScale;
        int size = 15;
        int zoom = 8;

        int pixelX = (int)mousePosition.X;
        int pixelY = (int)mousePosition.Y;
        // The source square is clamped to stay inside the screenshot, so near an edge the mouse
        // pixel is no longer centred in it.
        Int32Rect source = new Int32Rect(Math.Clamp(pixelX - size / 2, 0, bounds.Width - size), Math.Clamp(pixelY - size / 2, 0, bounds.Height - size), size, size);

        double boxSize = size * zoom;
        Rect screen = GetScreenRect(mousePosition);
        Rect box = new Rect(mousePosition.X + 24 * scale, mousePosition.Y + 24 * scale, boxSize, boxSize);

        // The box normally sits below-right of the cursor and flips to the left or above when it
        // would leave the monitor; the extra 26 px upward leaves room for the info bar under it.
        if (box.Right > screen.Right) box.X = mousePosition.X - 24 * scale - boxSize;
        if (box.Bottom > screen.Bottom) box.Y = mousePosition.Y - 24 * scale - boxSize - 26 * scale;

        var cropped = new CroppedBitmap(screenshot, source);
        // Nearest-neighbour scaling is set on the crop and on the group it is drawn into, so the
        // enlargement shows hard pixel edges instead of blur.
        RenderOptions.SetBitmapScalingMode(cropped, BitmapScalingMode.NearestNeighbor);

        // The clip rounds the corners of the enlarged image to match the outline drawn after it.
        dc.PushClip(new RectangleGeometry(box, 8 * scale, 8 * scale));

        var group = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.NearestNeighbor);

        using (DrawingContext groupContext = group.Open())
            groupContext.DrawImage(cropped, box);

        dc.DrawDrawing(group);

        // Frames the mouse pixel inside the enlargement: at pixelX 3 the source X clamps to 0, so
        // the frame sits 24 px into the box instead of at the centre position 56.
        var pixelBox = new Rect(box.X + (pixelX - source.X) * zoom, box.Y + (pixelY - source.Y) * zoom, zoom, zoom);
        dc.DrawRectangle(null, new Pen(Brushes.White, 1.5), pixelBox);
        dc.Pop();

        dc.DrawRoundedRectangle(null, new Pen(accentBrush, 2 * scale), box, 8 * scale, 8 * scale);

        System.Windows.Media.Color pixelColor = GetPixelColor(pixelX, pixelY);
        // Coordinates shown are absolute desktop pixels, since the window origin is added back.
        FormattedText info = CreateText($"{pixelX + bounds.X}, {pixelY + bounds.Y}   {Settings.ToHex(pixelColor)}", 11 * scale, Brushes.White, false);
        var infoBox = new Rect(box.X, box.Bottom + 4 * scale, boxSize, info.Height + 6 * scale);

        dc.DrawRoundedRectangle(contrastBrush, null, infoBox, 4 * scale, 4 * scale);
        dc.DrawRectangle(new SolidColorBrush(pixelColor), null, new Rect(infoBox.X + 5 * scale, infoBox.Y + 4 * scale, 10 * scale, infoBox.Height - 8 * scale));
        dc.DrawText(info, new Point(infoBox.X + 20 * scale, infoBox.Y + 3 * scale));
    }

    /// <summary>
    /// Draws the palette as dots on a circle around the right-click point, the hovered dot with a
    /// thicker white ring, and the current colour in the centre.
    /// </summary>
    private void DrawColorWheel(DrawingContext dc)
    {
        double scale = dpiScale;
        double radius = 70 * scale;
        double dot = 15 * scale;
        dc.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x96, 0, 0, 0)), null, colorWheelCenter, radius + dot + 6 * scale, radius + dot + 6 * scale);

        for (int index = 0; index < palette.Length; index++)
        {
            Point center = GetWheelPoint(index);
            dc.DrawEllipse(new SolidColorBrush(palette[index]), new Pen(index == hoveredColor ? Brushes.White : contrastBrush, index == hoveredColor ? 3 * scale : 1.5 * scale), center, dot, dot);
        }

        dc.DrawEllipse(new SolidColorBrush(drawColor), new Pen(Brushes.White, 2 * scale), colorWheelCenter, dot * 0.9, dot * 0.9);
    }

    private Point GetWheelPoint(int index)
    {
        // Index 0 sits to the right of the centre and, because the angle is negative and screen Y
        // points down, higher indexes go counter-clockwise: with 8 colours index 2 is straight
        // above. Math.Max keeps an empty palette from dividing by zero.
        double angle = -2 * Math.PI * index / Math.Max(1, palette.Length);

        return new Point(colorWheelCenter.X + Math.Cos(angle) * 70 * dpiScale, colorWheelCenter.Y + Math.Sin(angle) * 70 * dpiScale);
    }

    private System.Windows.Media.Color GetPixelColor(int x, int y)
    {
        // Clamping lets callers pass positions at or past the edge, such as a click on the last
        // pixel row, without CopyPixels failing.
        x = Math.Clamp(x, 0, bounds.Width - 1);
        y = Math.Clamp(y, 0, bounds.Height - 1);

        var pixel = new byte[4];
        // A 1 × 1 area with a stride of 4 reads exactly one 32-bit pixel.
        screenshot.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);

        // Bytes are read as blue, green, red, alpha; alpha is dropped, so the result is always
        // opaque.
        return System.Windows.Media.Color.FromRgb(pixel[2], pixel[1], pixel[0]);
    }

    private static Point[] GetHandles(Rect rect)
    {
        // Clockwise from top-left: 0 corner, 1 top middle, 2 top-right, 3 right middle, 4
        // bottom-right, 5 bottom middle, 6 bottom-left, 7 left middle. ResizeRect and GetCursor
        // depend on these indexes.
        return new Point[]
        {
            rect.TopLeft,
            new Point(rect.X + rect.Width / 2, rect.Y),
            rect.TopRight,
            new Point(rect.Right, rect.Y + rect.Height / 2),
            rect.BottomRight,
            new Point(rect.X + rect.Width / 2, rect.Bottom),
            rect.BottomLeft,
            new Point(rect.X, rect.Y + rect.Height / 2),
        };
    }

    // ---------------------------------------------------------------- Maus

    private void HandleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Checks run in a fixed order: open text box, double-click copy, handle hit, drawing tool,
        // move, then new selection; each earlier match returns before the later ones.
        var position = GetPixelPosition(e);
        mousePosition = position;

        // A click while typing only commits the text; it does not start a new annotation or
        // selection.
        if (textInput != null)
        {
            CommitTextInput(false);
            return;
        }

        // Captured so moves and the button release still arrive when the mouse leaves the canvas
        // mid-drag.
        canvasView.CaptureMouse();

        // Double-click copy only works inside the selection, with no tool chosen and the option
        // enabled.
        if (e.ClickCount == 2 && selection is { } current && current.Contains(position) && currentTool == null && options.DoppelklickKopiert)
        {
            RunCommand(Werkzeug.Copy);
            return;
        }

        if (selection is { } rect)
        {
            activeHandle = HitHandle(rect, position);

            // Handles win over drawing tools, so the selection can still be resized while, for
            // example, the pen is active.
            if (activeHandle >= 0) { dragMode = DragMode.Resizing; dragStart = position; dragStartRect = rect; SetToolbarVisible(false); return; }
            if (IsDrawingTool(currentTool)) { StartAnnotation(position); return; }

            // MoveSelection lets a drag anywhere move the selection; without it only drags inside
            // the selection do.
            if (rect.Contains(position) || currentTool == Werkzeug.MoveSelection) { dragMode = DragMode.Moving; dragStart = position; dragStartRect = rect; SetToolbarVisible(false); return; }
            // With annotations present, a click outside the selection does nothing, so the
            // existing selection and its drawings are kept.
            if (annotations.Count > 0) return;
        }

        // A new selection starts with zero size at the press point and grows in HandleMouseMove.
        dragMode = DragMode.Selecting;
        dragStart = position;
        selection = new Rect(position, position);

        SetToolbarVisible(false);
        canvasView.InvalidateVisual();
    }

    private void StartAnnotation(Point position)
    {
        // Any new annotation makes the undone ones unreachable, so redo history is cleared.
        redoStack.Clear();

        // Text does not use a drag; it opens a TextBox and returns without entering Drawing mode.
        if (currentTool == Werkzeug.Text) { StartTextInput(position); return; }

        dragMode = DragMode.Drawing;
        // Line, Arrow and Highlighter share ArrowAnnotation and differ only by flags; the
        // highlighter is drawn with markerSize × 3, corner radii are doubled, and the pixelate
        // block is at least 3, e.g. pixelSize 4 gives 20.
        currentAnnotation = currentTool switch
        {
            Werkzeug.Pen => new FreehandStroke(position) { Farbe = drawColor, Staerke = strokeWidth },
            Werkzeug.Line => new ArrowAnnotation(position) { Farbe = drawColor, Staerke = strokeWidth },
            Werkzeug.Arrow => new ArrowAnnotation(position) { Farbe = drawColor, Staerke = strokeWidth, MitPfeil = true },
            Werkzeug.Highlighter => new ArrowAnnotation(position) { Farbe = drawColor, Staerke = markerSize * 3, Marker = true },
            Werkzeug.Frame => new ShapeAnnotation(position) { Farbe = drawColor, Staerke = strokeWidth, Form = Form.Frame, Radius = cornerRadius * 2 },
            Werkzeug.FilledRectangle => new ShapeAnnotation(position) { Farbe = drawColor, Staerke = strokeWidth, Form = Form.FilledRectangle, Radius = cornerRadius * 2 },
            Werkzeug.Circle => new ShapeAnnotation(position) { Farbe = drawColor, Staerke = strokeWidth, Form = Form.Circle },
            Werkzeug.Pixelate => new ShapeAnnotation(position) { Form = Form.Pixelated, Block = Math.Max(3, pixelSize * 5) },
            Werkzeug.Invert => new ShapeAnnotation(position) { Form = Form.Inverted },
            Werkzeug.Counter => new NumberMarker(position) { Farbe = drawColor, Wert = NextNumber(), Groesse = counterSize, Rand = options.ZaehlerRand },
            _ => null,
        };

        canvasView.InvalidateVisual();
    }

    private void HandleMouseMove(object sender, MouseEventArgs e)
    {
        var position = GetPixelPosition(e);
        mousePosition = position;

        // Shift and Control are read on every move, so the user can press or release them during a
        // drag.
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        // While the wheel is open, moving only picks the nearest palette dot within 18 scaled
        // pixels, or none; selection and drawing are left alone.
        if (colorWheelOpen)
        {
            hoveredColor = -1;
            double nearest = 18 * dpiScale;

            for (int index = 0; index < palette.Length; index++)
            {
                double distance = (GetWheelPoint(index) - position).Length;

                if (distance < nearest) { nearest = distance; hoveredColor = index; }
            }

            canvasView.InvalidateVisual();
            return;
        }

        switch (dragMode)
        {
            case DragMode.Selecting:
                // A Rect built from two points always has positive size, so dragging up or left
                // works; the result is cut to the window and rounded.
                selection = ClampToBounds(new Rect(dragStart, position));
                break;

            case DragMode.Moving:
                // Moving keeps the size and clamps the origin so the whole rectangle stays inside
                // the screenshot.
                Vector offset = position - dragStart;
                Rect moved = dragStartRect;
                moved.X = Math.Clamp(moved.X + offset.X, 0, bounds.Width - moved.Width);
                moved.Y = Math.Clamp(moved.Y + offset.Y, 0, bounds.Height - moved.Height);
                selection = moved;
                break;

            case DragMode.Resizing:
                // Control keeps the aspect ratio and Shift resizes symmetrically around the
                // centre.
                selection = ClampToBounds(ResizeRect(dragStartRect, activeHandle, position - dragStart, control, shift));
                break;

            case DragMode.Drawing:
                // Shift is passed on so the annotation can constrain its shape.
                currentAnnotation?.UpdatePoint(position, shift);
                break;

            default:
                // Only when idle does the cursor follow what lies under the mouse; during a drag
                // it keeps the cursor it had at the start.
                canvasView.Cursor = GetCursor(position);
                break;
        }

        canvasView.InvalidateVisual();
    }

    private void HandleMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releases the capture from mouse-down and ends the drag before looking at what kind of
        // drag it was.
        canvasView.ReleaseMouseCapture();
        DragMode finishedMode = dragMode;
        dragMode = DragMode.Idle;

        if (finishedMode == DragMode.Drawing && currentAnnotation is not null)
        {
            // Shapes smaller than 2 pixels in either direction are treated as stray clicks and
            // dropped; other annotation types are always kept.
            bool tooSmall = currentAnnotation is ShapeAnnotation small && (small.GetBounds(false).Width < 2 || small.GetBounds(false).Height < 2);

            if (!tooSmall)
            {
                // With numbering enabled, each new frame, filled rectangle or circle gets the next
                // running number.
                if (currentAnnotation is ShapeAnnotation shape
                    && shape.Form is Form.Frame or Form.FilledRectangle or Form.Circle
                    && options.FormenNummerieren)
                    shape.Nummer = NextNumber();

                annotations.Add(currentAnnotation);
            }

            currentAnnotation = null;
        }

        if (finishedMode == DragMode.Selecting && selection is { } rect)
        {
            // A selection under 3 pixels wide or high counts as a plain click: the selection is
            // removed.
            if (rect.Width < 3 || rect.Height < 3)
            {
                selection = null;

                // A click on an untouched screenshot copies the colour under it as hex text;
                // finished is set first so the close shows no cancel message.
                if (options.KlickKopiertFarbe && annotations.Count == 0 && License.Plus)
                {
                    string hex = Settings.ToHex(GetPixelColor((int)dragStart.X, (int)dragStart.Y));
                    finished = true;
                    Close();
                    app.CopyColorText(hex, options);
                    return;
                }
            }
        }

        // After a real selection with no tool chosen, Plus users get the Frame tool right away.
        if (finishedMode == DragMode.Selecting && selection is { } picked && picked.Width >= 3 && picked.Height >= 3 && currentTool == null && License.Plus) currentTool = Werkzeug.Frame;

        // The toolbar is rebuilt after every release so it follows the new selection, or
        // disappears when there is none.
        BuildToolbar();
        canvasView.Cursor = GetCursor(mousePosition);
        canvasView.InvalidateVisual();
    }

    private int NextNumber()
    {
        // The next number is one more than the count of numbered items: two number markers and one
        // numbered frame give 4. Undo lowers the count again.
        return annotations.Count(annotation => (annotation is NumberMarker) || (annotation is ShapeAnnotation { Nummer: > 0 })) + 1;
    }

    /// <summary>
    /// Opens the colour wheel centred on the click point; the choice is made in HandleMouseMove and
    /// applied on release.
    /// </summary>
    private void HandleMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        colorWheelOpen = true;
        colorWheelCenter = GetPixelPosition(e);
        hoveredColor = -1;

        canvasView.CaptureMouse();
        canvasView.InvalidateVisual();
    }

    private void HandleMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        canvasView.ReleaseMouseCapture();

        // Releasing over no dot leaves the colour unchanged.
        if (hoveredColor >= 0)
        {
            drawColor = palette[hoveredColor];
            BuildSidebar();
        }

        colorWheelOpen = false;
        canvasView.InvalidateVisual();
    }

    private void HandleMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the wheel direction counts: each event changes the size by exactly one step,
        // however large Delta is.
        int step = e.Delta > 0 ? 1 : -1;
        ChangeSize(step);
    }

    /// <summary>
    /// Changes only the size that belongs to the current tool, clamped to its range, then reports
    /// it in a toast and refreshes the sidebar. Text moves in steps of 2.
    /// </summary>
    private void ChangeSize(int step)
    {
        string message;

        switch (currentTool)
        {
            case Werkzeug.Text:
                textSize = Math.Clamp(textSize + step * 2, 6, 200);
                message = Localizer.TranslateFormat("Schriftgröße {0}", new object[] { textSize });

                // An open text box follows the new size at once, converted from pixels to DIPs.
                if (textInput != null) textInput.FontSize = textSize / dpiScale;
                break;

            case Werkzeug.Highlighter:
                markerSize = Math.Clamp(markerSize + step, 1, 100);
                message = Localizer.TranslateFormat("Markerbreite {0}", new object[] { markerSize });
                break;

            case Werkzeug.Counter:
                counterSize = Math.Clamp(counterSize + step, 1, 20);
                message = Localizer.TranslateFormat("Größe {0}", new object[] { counterSize });
                break;

            case Werkzeug.Pixelate:
                pixelSize = Math.Clamp(pixelSize + step, 1, 50);
                message = Localizer.TranslateFormat("Pixelgröße {0}", new object[] { pixelSize });
                break;

            case Werkzeug.FilledRectangle:
                cornerRadius = Math.Clamp(cornerRadius + step, 0, 50);
                message = Localizer.TranslateFormat("Eckenradius {0}", new object[] { cornerRadius });
                break;

            case Werkzeug.Redo:
            case Werkzeug.Pin:
            default:
                strokeWidth = Math.Clamp(strokeWidth + step, 1, 100);
                message = Localizer.TranslateFormat("Strichstärke {0}", new object[] { strokeWidth });
                break;
        }

        ShowToast(message);
        BuildSidebar();
    }

    /// <summary>
    /// Stop then Start restarts the 1200 ms countdown, so a new message is not cut short by an
    /// earlier one.
    /// </summary>
    private void ShowToast(string message)
    {
        toastText = message;
        toastTimer.Stop();
        toastTimer.Start();

        canvasView.InvalidateVisual();
    }

    // ---------------------------------------------------------------- Rechteck

    private Rect ClampToBounds(Rect rect)
    {
        // Cuts the rectangle to the screenshot; with no overlap Rect becomes Empty, which is
        // turned into a zero-size rectangle at the origin.
        rect.Intersect(new Rect(0, 0, bounds.Width, bounds.Height));

        // Rounding keeps the selection on whole pixels; Math.Round rounds halves to even, so 2.5
        // becomes 2.
        return rect.IsEmpty ? new Rect(0, 0, 0, 0) : new Rect(Math.Round(rect.X), Math.Round(rect.Y), Math.Round(rect.Width), Math.Round(rect.Height));
    }

    /// <summary>
    /// Returns the first handle within 9 scaled pixels of the point, or -1; on a very small
    /// selection handles overlap and the lower index wins.
    /// </summary>
    private int HitHandle(Rect rect, Point point)
    {
        Point[] handles = GetHandles(rect);

        for (int index = 0; index < handles.Length; index++)
            if ((handles[index] - point).Length <= 9 * dpiScale) return index;

        return -1;
    }

    /// <summary>
    /// Moves the edges tied to the handle by the drag offset. With symmetric, the opposite edge
    /// moves the other way, e.g. right middle dragged 10 px widens by 20. A Rect built from the two
    /// corners keeps positive size when edges cross.
    /// </summary>
    private static Rect ResizeRect(Rect rect, int handle, Vector delta, bool keepAspect, bool symmetric)
    {
        double left = rect.Left;
        double top = rect.Top;
        double right = rect.Right;
        double bottom = rect.Bottom;

        // Each flag names the handles that move that edge, matching the order from GetHandles.
        bool movesLeft = handle is 0 or 6 or 7;
        bool movesRight = handle is 2 or 3 or 4;
        bool movesTop = handle is 0 or 1 or 2;
        bool movesBottom = handle is 4 or 5 or 6;

        if (movesLeft)
        {
            left += delta.X;
            if (symmetric) right -= delta.X;
        }

        if (movesRight)
        {
            right += delta.X;
            if (symmetric) left -= delta.X;
        }

        if (movesTop)
        {
            top += delta.Y;
            if (symmetric) bottom -= delta.Y;
        }

        if (movesBottom)
        {
            bottom += delta.Y;
            if (symmetric) top -= delta.Y;
        }

        var result = new Rect(new Point(left, top), new Point(right, bottom));

        // Aspect is only kept for corner handles, which move both axes. Height is recalculated
        // from the new width: a 200 × 100 rectangle dragged at the bottom-right by (40, 5) becomes
        // 240 × 120 instead of 240 × 105.
        if (keepAspect && rect.Height > 0 && (movesLeft || movesRight) && (movesTop || movesBottom))
        {
            double aspect = rect.Width / rect.Height;
            double newHeight = result.Width / aspect;
            // When a top corner is dragged the bottom edge stays fixed, otherwise the top edge
            // does.
            result = movesTop ? new Rect(result.X, result.Bottom - newHeight, result.Width, newHeight) : new Rect(result.X, result.Y, result.Width, newHeight);
        }

        return result;
    }

    /// <summary>
    /// Chooses the cursor in the same order as mouse-down: handle first, then drawing tool, then
    /// move area, else crosshair.
    /// </summary>
    private System.Windows.Input.Cursor GetCursor(Point point)
    {
        if (selection is not { } rect)
            return System.Windows.Input.Cursors.Cross;

        int handle = HitHandle(rect, point);

        if (handle >= 0)
            return handle switch
            {
                0 or 4 => System.Windows.Input.Cursors.SizeNWSE,
                2 or 6 => System.Windows.Input.Cursors.SizeNESW,
                1 or 5 => System.Windows.Input.Cursors.SizeNS,
                _ => System.Windows.Input.Cursors.SizeWE,
            };

        if (IsDrawingTool(currentTool))
            return currentTool == Werkzeug.Text ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Cross;

        return rect.Contains(point) || currentTool == Werkzeug.MoveSelection ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Cross;
    }

    // ---------------------------------------------------------------- Text hinschreiben

    private void StartTextInput(Point position)
    {
        // The TextBox is sized and placed in DIPs, so the pixel values are divided by dpiScale;
        // the small offsets line its text up with where the annotation will render.
        textInputPosition = position;

        var box = new TextBox();
        box.FontSize = textSize / dpiScale;
        box.Foreground = new SolidColorBrush(drawColor);
        box.Background = Brushes.Transparent;
        box.BorderBrush = accentBrush;
        box.BorderThickness = new Thickness(1);
        box.Padding = new Thickness(0);
        box.MinWidth = 40;
        box.AcceptsReturn = true;
        box.CaretBrush = new SolidColorBrush(drawColor);
        box.FontFamily = new FontFamily("Segoe UI");
        textInput = box;

        Canvas.SetLeft(textInput, position.X / dpiScale - 3);
        Canvas.SetTop(textInput, position.Y / dpiScale - 2);
        overlay.Children.Add(textInput);

        // Focus is set through the dispatcher at input priority, after the new TextBox has been
        // added and laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusTextInput));
    }

    /// <summary>
    /// Removes the open text box and, unless discard is set or the text is only whitespace, turns
    /// its text into a TextAnnotation with the current colour and size.
    /// </summary>
    private void CommitTextInput(bool discard = false)
    {
        if (textInput is null)
            return;

        string text = textInput.Text;
        overlay.Children.Remove(textInput);
        textInput = null;

        if (!discard && text.Trim().Length > 0)
            annotations.Add(new TextAnnotation(new Point(textInputPosition.X + 2 * dpiScale, textInputPosition.Y))
            {
                Farbe = drawColor, Groesse = textSize, Inhalt = text
            });

        // Focus returns to the window so its shortcuts work again after typing.
        Keyboard.Focus(this);
        canvasView.InvalidateVisual();
    }

    // ---------------------------------------------------------------- Tasten

    private void HandlePreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys modifiers = Keyboard.Modifiers;

        // While typing, only Escape (discard) and the FinishTool shortcut (commit) are handled;
        // every other key is left for the TextBox.
        if (textInput != null)
        {
            if (key == Key.Escape) { CommitTextInput(true); e.Handled = true; return; }

            if (shortcuts.TryGetValue((key, modifiers), out Aktion pending) && pending == Aktion.FinishTool)
            {
                CommitTextInput(false);
                e.Handled = true;
            }

            return;
        }

        // Keys typed into the sidebar's colour field are left alone here, so letters there do not
        // fire tool shortcuts.
        if (e.OriginalSource is TextBox) return;   // Farbfeld der Seitenleiste: die Tasten gehören dem Feld

        if (key == Key.F1)
        {
            e.Handled = true;
            showAllKeys = !showAllKeys;
            canvasView.InvalidateVisual();
            return;
        }

        // Escape steps back one level per press: close key table, close colour wheel, drop the
        // annotation being drawn, undo the last annotation, and only then cancel the whole
        // capture.
        if (key == Key.Escape)
        {
            e.Handled = true;

            if (showAllKeys) { showAllKeys = false; canvasView.InvalidateVisual(); return; }
            if (colorWheelOpen) { colorWheelOpen = false; canvasView.InvalidateVisual(); return; }

            if (dragMode == DragMode.Drawing && currentAnnotation is not null)
            {
                currentAnnotation = null;
                dragMode = DragMode.Idle;
                canvasView.ReleaseMouseCapture();
                canvasView.InvalidateVisual();
                return;
            }

            if (annotations.Count > 0)
            {
                RunCommand(Werkzeug.Undo);
                ShowToast(Localizer.Translate("Letzter Schritt entfernt"));
                return;
            }

            Cancel();
            return;
        }

        // Keys without a shortcut are left unhandled.
        if (!shortcuts.TryGetValue((key, modifiers), out Aktion action))
            return;

        e.Handled = true;
        Execute(action);
    }

    /// <summary>
    /// Maps each action to a tool choice, command, size step or selection nudge, then repaints.
    /// </summary>
    private void Execute(Aktion action)
    {
        switch (action)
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
            case Aktion.Undo: RunCommand(Werkzeug.Undo); break;
            case Aktion.Redo: RunCommand(Werkzeug.Redo); break;
            case Aktion.Copy: RunCommand(Werkzeug.Copy); break;
            case Aktion.Save: RunCommand(Werkzeug.Save); break;
            case Aktion.Close:
            case Aktion.Cancel: Cancel(); break;
            case Aktion.OpenWith: RunCommand(Werkzeug.OpenWith); break;
            case Aktion.Pin: RunCommand(Werkzeug.Pin); break;
            case Aktion.Thicker: ChangeSize(1); break;
            case Aktion.Thinner: ChangeSize(-1); break;
            case Aktion.Accept: RunCommand(Werkzeug.Accept); break;
            case Aktion.FinishTool: SelectTool(null); break;
            // Selects the whole screenshot and rebuilds the toolbar for it.
            case Aktion.SelectAll: selection = new Rect(0, 0, bounds.Width, bounds.Height); BuildToolbar(); break;
            case Aktion.ToggleSidebar: ToggleSidebar(); break;
            // Takes the colour under the mouse, not under the selection.
            case Aktion.PickColor: drawColor = GetPixelColor((int)mousePosition.X, (int)mousePosition.Y); ShowToast(Localizer.TranslateFormat("Farbe {0}", new object[] { Settings.ToHex(drawColor) })); BuildSidebar(); break;
            case Aktion.MoveUp: NudgeSelection(0, -1, 0, 0); break;
            case Aktion.MoveDown: NudgeSelection(0, 1, 0, 0); break;
            case Aktion.MoveLeft: NudgeSelection(-1, 0, 0, 0); break;
            case Aktion.MoveRight: NudgeSelection(1, 0, 0, 0); break;
            case Aktion.GrowUp: NudgeSelection(0, -1, 0, 1); break;
            case Aktion.GrowDown: NudgeSelection(0, 0, 0, 1); break;
            case Aktion.GrowLeft: NudgeSelection(-1, 0, 1, 0); break;
            case Aktion.GrowRight: NudgeSelection(0, 0, 1, 0); break;
            case Aktion.Taller: NudgeSelection(0, -1, 0, 2); break;
            case Aktion.Shorter: NudgeSelection(0, 1, 0, -2); break;
            case Aktion.Narrower: NudgeSelection(1, 0, -2, 0); break;
            case Aktion.Wider: NudgeSelection(-1, 0, 2, 0); break;
        }

        canvasView.InvalidateVisual();
    }

    /// <summary>
    /// Shifts the origin by dx, dy and changes the size by dWidth, dHeight, with width and height
    /// kept at least 1. Taller (0, -1, 0, 2) moves the top up one and the bottom down one. A step
    /// that would leave the screenshot is refused, not clamped.
    /// </summary>
    private void NudgeSelection(int dx, int dy, int dWidth, int dHeight)
    {
        if (selection is not { } rect) return;

        var moved = new Rect(rect.X + dx, rect.Y + dy, Math.Max(1, rect.Width + dWidth), Math.Max(1, rect.Height + dHeight));
        if (moved.X < 0 || moved.Y < 0 || moved.Right > bounds.Width || moved.Bottom > bounds.Height) return;

        selection = moved;
        BuildToolbar();
    }

    /// <summary>
    /// A tool not allowed without Plus only shows a toast. Passing null, or the tool that is
    /// already active, turns the tool off.
    /// </summary>
    private void SelectTool(Werkzeug? tool)
    {
        if (tool is { } requested && !IsToolAvailable(requested))
        {
            ShowToast(Localizer.Translate("Nur in Clipstead Plus"));
            return;
        }

        // An open text box is committed first, so switching tools keeps what was typed.
        if (textInput != null) CommitTextInput(false);
        currentTool = currentTool == tool ? null : tool;

        foreach (KeyValuePair<Werkzeug, Button> entry in toolButtons)
        {
            Werkzeug buttonTool = entry.Key;
            Button button = entry.Value;
            // Recolours the existing toolbar buttons; the icons follow through their binding to
            // each button's Foreground.
            button.Background = buttonTool == currentTool ? accentBrush : Brushes.Transparent;
            button.Foreground = buttonTool == currentTool ? Brushes.White : iconBrush;
        }

        canvasView.Cursor = GetCursor(mousePosition);

        // The toast names the tool that is now active; turning a tool off shows nothing.
        if (currentTool != null) ShowToast(MenuLabels.ToolLabels[currentTool.Value]);
        BuildSidebar();
    }

    /// <summary>
    /// Freezes the brush and returns it, so static fields can be set up in one expression.
    /// </summary>
    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Group numbers order the toolbar buttons and decide where separators go; tools not named here
    /// fall into the last group.
    /// </summary>
    private static int GetToolGroup(Werkzeug tool)
    {
        return tool switch
        {
            Werkzeug.Pen or Werkzeug.Line or Werkzeug.Arrow or Werkzeug.Highlighter or Werkzeug.Text => 0,
            Werkzeug.Frame or Werkzeug.FilledRectangle or Werkzeug.Circle or Werkzeug.Pixelate or Werkzeug.Counter or Werkzeug.Invert => 1,
            Werkzeug.MoveSelection or Werkzeug.Undo or Werkzeug.Redo or Werkzeug.Thicker or Werkzeug.Thinner => 2,
            _ => 3,
        };
    }

    /// <summary>
    /// Hides or shows the toolbar without rebuilding it, for example during a drag so it does not
    /// cover the area.
    /// </summary>
    private void SetToolbarVisible(bool visible)
    {
        if (toolbar is not null)
            toolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Throws away the toolbar and sidebar toggle and builds them again for the current selection,
    /// placed on the monitor that holds the selection's centre.
    /// </summary>
    private void BuildToolbar()
    {
        if (toolbar is not null)
        {
            overlay.Children.Remove(toolbar);
            toolbar = null;
        }

        toolButtons.Clear();

        if (sidebarToggle is not null)
        {
            overlay.Children.Remove(sidebarToggle);
            sidebarToggle = null;
        }

        // With no selection, or one under 3 pixels wide, no toolbar is shown.
        if (selection is not { } rect || rect.Width < 3)
            return;

        double scale = dpiScale;
        Rect screen = GetScreenRect(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));

        // The width limit is in DIPs, so the toolbar wraps into several rows rather than running
        // past the monitor.
        var panel = new WrapPanel { MaxWidth = screen.Width / scale - 40 };
        int lastGroup = -1;

        // OrderBy is stable, so inside a group the buttons keep the order from the settings.
        foreach (Werkzeug tool in options.Knoepfe.OrderBy(GetToolGroup))
        {
            int group = GetToolGroup(tool);

            // A separator goes in wherever the group number changes, never before the first
            // button.
            if (lastGroup >= 0 && group != lastGroup)
                panel.Children.Add(new Border { Width = 1, Height = 22, Background = separatorBrush, Margin = new Thickness(6, 6, 6, 6) });

            lastGroup = group;

            Button button = CreateToolButton(tool);
            panel.Children.Add(button);
            toolButtons[tool] = button;
        }

        // The numbering toggle is always added last, after its own separator, whatever the
        // configured buttons are.
        panel.Children.Add(new Border { Width = 1, Height = 22, Background = separatorBrush, Margin = new Thickness(6, 6, 6, 6) });
        panel.Children.Add(CreateNumberingButton());

        toolbar = new Border
        {
            Background = panelBrush,
            BorderBrush = separatorBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new Thickness(5),
            Child = panel,
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 3,
                Opacity = 0.45,
            },
        };

        // Measured before adding, so its size is known for placing it; DesiredSize is in DIPs and
        // turned into pixels with scale.
        toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        double toolbarWidth = toolbar.DesiredSize.Width * scale;
        double toolbarHeight = toolbar.DesiredSize.Height * scale;
        double gap = 10 * scale;

        // The toolbar goes below the selection, or above it when below would leave the monitor, or
        // inside along the bottom edge when neither fits.
        double top = rect.Bottom + gap;
        if (top + toolbarHeight > screen.Bottom) top = rect.Top - gap - toolbarHeight;
        if (top < screen.Top) top = rect.Bottom - gap - toolbarHeight;

        // Centred under the selection and kept 10 scaled pixels from the monitor sides; Math.Max
        // stops the upper limit falling below the lower, which Math.Clamp rejects, on a monitor
        // narrower than the toolbar.
        double left = Math.Clamp(rect.X + rect.Width / 2 - toolbarWidth / 2, screen.Left + gap, Math.Max(screen.Left + gap, screen.Right - gap - toolbarWidth));

        Canvas.SetLeft(toolbar, left / scale);
        Canvas.SetTop(toolbar, top / scale);
        overlay.Children.Add(toolbar);

        // The small sidebar tab is only shown when enabled in the options; it sits at the left
        // edge of the same monitor.
        if (options.SeitenleistenKnopf)
        {
            sidebarToggle = new Button
            {
                Width = 14,
                Height = 54,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = Localizer.Translate("Seitenleiste (Leertaste)"),
                Focusable = false,
                Template = CreateRoundTemplate(new System.Windows.CornerRadius(0, 7, 7, 0)),
                Background = panelBrush,
                Content = new TextBlock { Text = "›", Foreground = iconBrush, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };

            sidebarToggle.Click += HandleSidebarToggleClick;

            Canvas.SetLeft(sidebarToggle, screen.Left / scale);
            // 27 is half the tab height, so the tab is centred vertically on the monitor.
            Canvas.SetTop(sidebarToggle, (screen.Top + screen.Height / 2) / scale - 27);
            overlay.Children.Add(sidebarToggle);
        }
    }

    /// <summary>
    /// The border is named so the hover trigger can set its border brush through TargetName.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateToolButtonTemplate()
    {
        ControlTemplate template = new ControlTemplate(typeof(Button));

        var border = new FrameworkElementFactory(typeof(Border), "rand");
        // The background is bound to the button, so setting Background on the button, as
        // SelectTool does, shows through the template.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(7));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.BorderBrushProperty, Brushes.Transparent);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x52, 0x62)), "rand"));
        template.Triggers.Add(hover);

        return template;
    }

    /// <summary>
    /// Like the tool button template but without the hover outline, and with a caller-chosen corner
    /// radius, e.g. 13 for the 26 px round swatches.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate CreateRoundTemplate(System.Windows.CornerRadius radius)
    {
        ControlTemplate template = new ControlTemplate(typeof(Button));

        FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetValue(Border.CornerRadiusProperty, radius);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        return template;
    }

    /// <summary>
    /// Builds one toolbar button: tooltip with tool name, its shortcut if any and a Plus note,
    /// dimmed when the tool is not available.
    /// </summary>
    private Button CreateToolButton(Werkzeug tool)
    {
        Aktion? action = GetAction(tool);
        string shortcut = action.HasValue ? options.GetShortcut(action.Value) : "";
        bool active = tool == currentTool;

        Button button = new Button
        {
            Width = 34, Height = 34, Cursor = Cursors.Hand, Focusable = false,
            Margin = new Thickness(1),
            Background = active ? accentBrush : Brushes.Transparent,
            Foreground = active ? Brushes.White : iconBrush,
            Template = CreateToolButtonTemplate(),
            ToolTip = MenuLabels.ToolLabels[tool] + (shortcut.Length > 0 ? "  (" + Settings.FormatKeyNames(shortcut) + ")" : "") + (IsToolAvailable(tool) ? "" : "  · " + Localizer.Translate("Nur in Clipstead Plus")),
            Opacity = IsToolAvailable(tool) ? 1 : 0.35,
        };

        Path icon = ToolIcons.CreateIcon(tool, iconBrush);

        // Filled icons get their Fill bound to the button's Foreground and outline icons their
        // Stroke, so either kind changes colour with the active state.
        if (icon.Fill != null) icon.SetBinding(Path.FillProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
        else icon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = button });

        button.Content = icon;
        // Drawing tools and MoveSelection become the active tool; every other button runs its
        // command at once.
        button.Click += delegate
        {
            if (IsDrawingTool(tool) || tool == Werkzeug.MoveSelection)
                SelectTool(tool);
            else
                RunCommand(tool);
        };

        return button;
    }

    /// <summary>
    /// Builds the toolbar switch that turns automatic numbering of new frames, rectangles and
    /// circles on or off.
    /// </summary>
    private Button CreateNumberingButton()
    {
        var button = new Button
        {
            Width = 34, Height = 34, Cursor = Cursors.Hand, Focusable = false,
            Margin = new Thickness(1),
            Template = CreateToolButtonTemplate(),
        };

        Path icon = ToolIcons.CreateIconPath("", false, iconBrush);
        icon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
        button.Content = icon;

        // Kept as a local action so the initial state and each click refresh colour and tooltip
        // the same way.
        var update = () =>
        {
            bool numbering = options.FormenNummerieren;
            button.Background = numbering ? accentBrush : Brushes.Transparent;
            button.Foreground = numbering ? Brushes.White : iconBrush;
            button.ToolTip = Localizer.Translate("Formen nummerieren") + (numbering ? "  (" + Localizer.Translate("an") + ")" : "  (" + Localizer.Translate("aus") + ")");
        };

        update();

        // Without Plus the button is dimmed and its tooltip replaced after update ran; the click
        // below only shows a toast.
        if (!License.Plus)
        {
            button.Opacity = 0.35;
            button.ToolTip = Localizer.Translate("Formen nummerieren") + "  · " + Localizer.Translate("Nur in Clipstead Plus");
        }

        button.Click += delegate
        {
            if (!License.Plus)
            {
                ShowToast(Localizer.Translate("Nur in Clipstead Plus"));
                return;
            }

            // Writes straight into the shared settings, so the choice stays after this window
            // closes.
            options.FormenNummerieren = !options.FormenNummerieren;
            update();
            ShowToast(options.FormenNummerieren ? Localizer.Translate("Formen werden nummeriert") : Localizer.Translate("Formen werden nicht nummeriert"));
        };

        return button;
    }

    /// <summary>Zu welcher Aktion ein Werkzeug gehört – für den ausgeschriebenen Tastendruck.</summary>
    private static Aktion? GetAction(Werkzeug tool)
    {
        // Tools without an entry here get null and show no shortcut in their tooltip.
        return tool switch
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
            _ => null,
        };
    }

    private void ToggleSidebar()
    {
        // Toggles visibility, then places the sidebar at the left edge of the monitor under the
        // mouse, 60 DIPs below its top.
        sidebar.Visibility = sidebar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        Rect screen = GetScreenRect(mousePosition);
        Canvas.SetLeft(sidebar, screen.Left / dpiScale);
        Canvas.SetTop(sidebar, screen.Top / dpiScale + 60);

        BuildSidebar();
    }

    // ---------------------------------------------------------------- Seitenleiste

    private void BuildSidebar()
    {
        // Each call rebuilds the whole panel from the current tool, colour and sizes; while hidden
        // it does nothing, and ToggleSidebar rebuilds when it opens.
        if (sidebar.Visibility != Visibility.Visible) return;

        sidebarPanel.Children.Clear();
        sidebarPanel.Children.Add(new TextBlock
        {
            Text = currentTool is { } tool ? MenuLabels.ToolLabels[tool] : Localizer.Translate("Kein Werkzeug"),
            FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12)
        });

        sidebarPanel.Children.Add(new TextBlock { Text = Localizer.Translate("Farbe"), Opacity = 0.7, FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });

        var swatches = new WrapPanel();

        // One round swatch per palette colour; the one equal to the current colour gets a white
        // dot.
        foreach (System.Windows.Media.Color swatch in palette)
        {
            var swatchButton = new Button
            {
                Width = 26, Height = 26,
                Margin = new Thickness(0, 0, 6, 6),
                Background = new SolidColorBrush(swatch),
                Focusable = false, Cursor = Cursors.Hand,
                Template = CreateRoundTemplate(new System.Windows.CornerRadius(13)),
            };

            if (swatch == drawColor) swatchButton.Content = new Ellipse { Width = 10, Height = 10, Fill = Brushes.White };
            // Each handler captures its own swatch, since a foreach variable is fresh per
            // iteration.
            swatchButton.Click += delegate { drawColor = swatch; BuildSidebar(); };
            swatches.Children.Add(swatchButton);
        }

        sidebarPanel.Children.Add(swatches);

        var hexBox = new TextBox
        {
            Text = Settings.ToHex(drawColor),
            Margin = new Thickness(0, 4, 0, 12),
            Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2d, 0x30, 0x38)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            CaretBrush = Brushes.White,
        };

        // Enter applies the typed colour; text that does not parse keeps the old colour, and the
        // rebuild then shows its hex again.
        hexBox.KeyDown += delegate(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Enter) return;

            System.Windows.Media.Color? parsed = Settings.ParseColor(hexBox.Text.Trim());
            if (parsed.HasValue) { drawColor = parsed.Value; BuildSidebar(); }

            // Focus goes back to the window so the tool shortcuts work again after typing.
            Keyboard.Focus(this);
            args.Handled = true;
        };

        sidebarPanel.Children.Add(hexBox);

        DockPanel sizeRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        Button smaller = CreateSidebarButton("−");
        smaller.Click += delegate { ChangeSize(-1); };

        Button bigger = CreateSidebarButton("+");
        bigger.Click += delegate { ChangeSize(1); };

        DockPanel.SetDock(smaller, Dock.Left);
        DockPanel.SetDock(bigger, Dock.Right);

        sizeRow.Children.Add(smaller);
        sizeRow.Children.Add(bigger);
        // Added last so the DockPanel gives it the space between the minus and plus buttons.
        sizeRow.Children.Add(new TextBlock { Text = GetSizeText(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        sidebarPanel.Children.Add(sizeRow);

        FrameworkElement? preview = CreatePreview();
        if (preview is not null) sidebarPanel.Children.Add(preview);

        // Wie man das Mausrad dreht – als Bild, damit es ohne Wort klar ist
        sidebarPanel.Children.Add(CreateWheelHint());

        // This button only tells the user to hover the colour and press G; the colour itself is
        // taken by the PickColor action.
        Button pickButton = CreateSidebarButton(Localizer.Translate("Farbe vom Bildschirm nehmen (G)"));
        pickButton.Width = double.NaN;
        pickButton.Click += delegate { ShowToast(Localizer.Translate("Maus auf die Farbe und G drücken")); };
        sidebarPanel.Children.Add(pickButton);
    }

    /// <summary>Wie man das Mausrad dreht – als Bild, damit es ohne Wort klar ist.</summary>
    private static FrameworkElement CreateWheelHint()
    {
        // Builds a small mouse drawing whose wheel moves up and down, with up and down arrows and
        // two lines of text beside it.
        var accent = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xb8, 0xcf));

        var mouse = new Canvas { Width = 24, Height = 34, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        mouse.Children.Add(new Path { Data = System.Windows.Media.Geometry.Parse("M12 2a10 10 0 0 0-10 10v10a10 10 0 0 0 20 0V12A10 10 0 0 0 12 2z M12 2v10"),
            Stroke = Brushes.White, StrokeThickness = 1.8 });
        var wheel = new Rectangle { Width = 4, Height = 6, RadiusX = 2, RadiusY = 2, Fill = accent };
        Canvas.SetLeft(wheel, 10); Canvas.SetTop(wheel, 6);
        var wheelShift = new TranslateTransform();
        wheel.RenderTransform = wheelShift;
        // The wheel slides 3 px down over 0.6 s, then back, forever.
        wheelShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, 3, TimeSpan.FromSeconds(0.6))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
              EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        mouse.Children.Add(wheel);

        Path arrows = new Path
        {
            Data = System.Windows.Media.Geometry.Parse("M2 8l4-5 4 5M2 22l4 5 4-5"),
            Stroke = accent,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 12,
            Height = 30,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = Localizer.Translate("Mausrad drehen"), FontSize = 13, Foreground = Brushes.White });
        texts.Children.Add(new TextBlock
        {
            Text = Localizer.Translate("macht den Strich dicker oder dünner"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 170,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9a, 0xa0, 0xab)),
        });

        var hint = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12),
            Children = { mouse, arrows, texts },
        };

        return hint;
    }

    /// <summary>
    /// Shows a sample of what the current tool will draw, in the current colour and size; for
    /// filled rectangle, pixelate and counter there is none and null is returned.
    /// </summary>
    private FrameworkElement? CreatePreview()
    {
        var brush = new SolidColorBrush(drawColor);
        FrameworkElement? preview = currentTool switch
        {
            Werkzeug.Redo or Werkzeug.Pin => CreateLinePreview(brush, strokeWidth / dpiScale),
            Werkzeug.Text => new TextBlock
            {
                Text = "Aa",
                FontSize = Math.Min(textSize / dpiScale, 60),
                Foreground = brush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            Werkzeug.Highlighter => CreateLinePreview(new SolidColorBrush(System.Windows.Media.Color.FromArgb(110, drawColor.R, drawColor.G, drawColor.B)), markerSize * 3 / dpiScale),
            Werkzeug.FilledRectangle or Werkzeug.Pixelate or Werkzeug.Counter => null,
            _ => CreateLinePreview(brush, strokeWidth / dpiScale),
        };

        if (preview is null) return null;

        return new Border
        {
            Height = 64,
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new System.Windows.CornerRadius(6),
            ClipToBounds = true,
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2d, 0x30, 0x38)),
            Child = preview
        };
    }

    /// <summary>
    /// A horizontal line across the middle of the 64 DIP preview box; thickness is capped at 60 so
    /// very wide strokes still fit.
    /// </summary>
    private static FrameworkElement CreateLinePreview(Brush brush, double thickness)
    {
        return new Line
        {
            X1 = 20,
            X2 = 202,
            Y1 = 32,
            Y2 = 32,
            Stroke = brush,
            StrokeThickness = Math.Min(thickness, 60),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
    }

    /// <summary>
    /// Same label per tool as ChangeSize uses, so the sidebar and the toast always agree.
    /// </summary>
    private string GetSizeText()
    {
        return currentTool switch
        {
            Werkzeug.Text => Localizer.TranslateFormat("Schriftgröße {0}", new object[] { textSize }),
            Werkzeug.Highlighter => Localizer.TranslateFormat("Markerbreite {0}", new object[] { markerSize }),
            Werkzeug.Counter => Localizer.TranslateFormat("Größe {0}", new object[] { counterSize }),
            Werkzeug.Pixelate => Localizer.TranslateFormat("Pixelgröße {0}", new object[] { pixelSize }),
            Werkzeug.FilledRectangle => Localizer.TranslateFormat("Eckenradius {0}", new object[] { cornerRadius }),
            _ => Localizer.TranslateFormat("Strichstärke {0}", new object[] { strokeWidth }),
        };
    }

    /// <summary>
    /// Accent-coloured rounded button used for the size steps and the pick-colour hint.
    /// </summary>
    private Button CreateSidebarButton(string text)
    {
        return new Button
        {
            Content = new TextBlock { Text = text, Foreground = Brushes.White, Margin = new Thickness(10, 4, 10, 4) },
            Background = accentBrush, Focusable = false, Cursor = Cursors.Hand, MinWidth = 32,
            Template = CreateRoundTemplate(new System.Windows.CornerRadius(6)),
        };
    }

    // ---------------------------------------------------------------- Fertig

    private BitmapSource RenderResult()
    {
        // Without a selection the whole screenshot is used; the size is truncated to whole pixels
        // and kept at least 1 × 1.
        Rect area = selection ?? new Rect(0, 0, bounds.Width, bounds.Height);
        int x = (int)area.X;
        int y = (int)area.Y;
        int width = Math.Max(1, (int)area.Width);
        int height = Math.Max(1, (int)area.Height);

        DrawingVisual visual = new DrawingVisual();

        using (DrawingContext dc = visual.RenderOpen())
        {
            // Shifting by the selection origin puts its top-left at (0, 0), so the bitmap below
            // crops to it; dimming, handles and toasts are not drawn here.
            dc.PushTransform(new TranslateTransform(-x, -y));
            dc.DrawImage(screenshot, new Rect(0, 0, bounds.Width, bounds.Height));

            foreach (AnnotationBase annotation in annotations)
                annotation.Render(dc, screenshot);

            dc.Pop();
        }

        // At 96 dpi one drawing unit is one bitmap pixel, so the crop keeps the screenshot's pixel
        // size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        // Converts the premultiplied render output to plain BGRA and freezes it so it can be
        // handed on and used from other threads.
        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        converted.Freeze();

        return converted;
    }

    /// <summary>
    /// With Plus every tool is allowed; without it only MoveSelection, Save, Close and OpenWith
    /// are.
    /// </summary>
    private static bool IsToolAvailable(Werkzeug tool)
    {
        if (License.Plus)
            return true;

        if (tool == Werkzeug.MoveSelection || tool is Werkzeug.Save or Werkzeug.Close or Werkzeug.OpenWith)
            return true;

        return false;
    }

    /// <summary>
    /// Runs a command after the licence check. Undo, Redo and size steps change state and repaint;
    /// every output command needs a selection, renders the result and closes the window.
    /// </summary>
    private void RunCommand(Werkzeug tool)
    {
        if (!IsToolAvailable(tool))
        {
            ShowToast(Localizer.Translate("Nur in Clipstead Plus"));
            return;
        }

        switch (tool)
        {
            case Werkzeug.Undo:
                // Undo first throws away an open text box; only when none is open does it move the
                // last annotation onto the redo stack.
                if (textInput is not null) CommitTextInput(true);
                else if (annotations.Count > 0) { redoStack.Push(annotations[annotations.Count - 1]); annotations.RemoveAt(annotations.Count - 1); }
                break;

            case Werkzeug.Redo:
                if (redoStack.Count > 0) annotations.Add(redoStack.Pop());
                break;

            case Werkzeug.Thicker: ChangeSize(1); break;
            case Werkzeug.Thinner: ChangeSize(-1); break;

            // Returns without repainting because the window is already closing.
            case Werkzeug.Close: Cancel(); return;

            default:
                if (selection is null)
                {
                    ShowToast(Localizer.Translate("Erst einen Ausschnitt wählen"));
                    return;
                }

                // Commits typed text first so it ends up in the image.
                CommitTextInput(false);

                BitmapSource result = RenderResult();
                // Set before Close so Cancel, if reached later, shows no cancel message.
                finished = true;

                switch (tool)
                {
                    case Werkzeug.Copy:
                        Close();
                        app.CopyImageToClipboard(result, options);
                        break;

                    case Werkzeug.Save:
                        // Hidden instead of closed while the save runs, and hiddenForSave stops
                        // HandleDeactivated from bringing it back; it is closed afterwards.
                        hiddenForSave = true;
                        Hide();
                        app.SaveImageToFile(result, options, !options.OrdnerFest);
                        Close();
                        break;

                    case Werkzeug.OpenWith:
                        Close();
                        app.OpenScreenshotInViewer(result);
                        break;

                    case Werkzeug.Pin:
                        Rect pinned = selection.Value;
                        Close();
                        // Pinned at the same desktop position as the selection by adding the
                        // window origin to its window-relative X and Y.
                        new PinnedImageWindow(result, (int)pinned.X + bounds.X, (int)pinned.Y + bounds.Y, accentBrush, options.AnheftenGlatt).Show();
                        break;

                    case Werkzeug.Accept:
                        Close();
                        app.CopyImageToClipboard(result, options);
                        break;
                }
                break;
        }

        canvasView.InvalidateVisual();
    }

    private void Cancel()
    {
        // The cancel message only shows once and only when the options ask for it; finished also
        // blocks it after a copy or save.
        if (!finished && options.MeldungAbbruch) app.ShowBalloon(Localizer.Translate("Bildschirmfoto abgebrochen"), "");
        finished = true;
        Close();
    }

    private void RememberSettings()
    {
        // Copies the current colour and every per-tool size into the shared settings when the
        // window closes; a failure is logged and not passed on.
        try
        {
            options.Zeichenfarbe = Settings.ToHex(drawColor);
            options.Staerke = strokeWidth;
            options.Schriftgroesse = textSize;
            options.ZaehlerGroesse = counterSize;
            options.PixelGroesse = pixelSize;
            options.Eckenradius = cornerRadius;
            options.MarkerGroesse = markerSize;
        }
        catch (Exception ex)
        {
            Logger.LogError("FotoMerken", ex);
        }
    }

    /// <summary>
    /// Element that fills the window and paints by calling its host's RenderOverlay, so every
    /// InvalidateVisual redraws the whole scene.
    /// </summary>
    private sealed class CanvasView : FrameworkElement
    {
        public CaptureWindow Host = null!;

        protected override void OnRender(DrawingContext dc)
        {
            Host?.RenderOverlay(dc);
        }
    }

    /// <summary>
    /// What the current left-button drag does; HandleMouseMove switches on it and mouse-up resets
    /// it to Idle.
    /// </summary>
    private enum DragMode
    {
        Idle,
        Selecting,
        Moving,
        Resizing,
        Drawing,
    }

    /// <summary>
    /// Hides the toast once the timer elapses and stops the timer until the next ShowToast.
    /// </summary>
    private void HandleToastTimerTick(object sender, EventArgs e)
    {
        toastTimer.Stop();
        toastText = null;
        canvasView.InvalidateVisual();
    }

    /// <summary>
    /// First point where the window handle exists, so placing by pixels is possible.
    /// </summary>
    private void HandleSourceInitialized(object sender, EventArgs e)
    {
        PlaceWindow();
    }

    /// <summary>
    /// Queued on the dispatcher so PlaceWindow runs after WPF has applied the DPI change, and then
    /// reads the new scale.
    /// </summary>
    private void HandleDpiChanged(object sender, DpiChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(PlaceWindow));
    }

    /// <summary>
    /// Brings the window forward and gives it keyboard focus once it is first drawn, then logs the
    /// time since the passed stopwatch started.
    /// </summary>
    private void HandleContentRendered(object sender, EventArgs e)
    {
        Activate();
        Focus();
        Keyboard.Focus(this);

        if (stopwatch != null) Logger.LogTiming("foto_sichtbar_ms", stopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Every way of closing ends here, so the sizes and colour are saved whichever command closed
    /// the window.
    /// </summary>
    private void HandleClosed(object sender, EventArgs e)
    {
        RememberSettings();
    }

    /// <summary>
    /// Keeps the capture in front: losing activation while visible reactivates it, except while
    /// hidden for a save.
    /// </summary>
    private void HandleDeactivated(object sender, EventArgs e)
    {
        if (IsVisible && !hiddenForSave) Activate();
    }

    /// <summary>
    /// Runs from the dispatcher after StartTextInput; the box may already be committed by then, so
    /// it is null-checked.
    /// </summary>
    private void FocusTextInput()
    {
        textInput?.Focus();
        Keyboard.Focus(textInput);
    }

    /// <summary>
    /// The sidebar tab does the same as the ToggleSidebar shortcut.
    /// </summary>
    private void HandleSidebarToggleClick(object sender, RoutedEventArgs e) => ToggleSidebar();

    /// <summary>
    /// Win32 SetWindowPos, used by PlaceWindow with positions and sizes in device pixels.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}
