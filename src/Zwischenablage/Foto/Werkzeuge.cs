namespace Zwischenablage.Foto;

/// <summary>Werkzeuge und Knöpfe des Bildeditors. Die Einstellungen speichern sie als Zahl;
/// ohne Plus stehen Auswahl verschieben und die Zahlen 10 bis 12 (Speichern, Schließen, Öffnen mit) offen.</summary>
public enum Werkzeug
{
    Pen, PenThick, Marker, MarkerThick, Brush, BrushThick, Eraser, EraserThick, TextTool, TextToolThick,
    Rectangle, RectangleThick, Ellipse, EllipseThick, Line, LineThick, Arrow, ArrowThick,
    BlurTool, BlurToolThick, Pixelate, PixelateThick,
}

/// <summary>Tasten-Funktionen des Bildeditors, Bezeichnungen in <c>MenuLabels.ActionLabels</c>.</summary>
public enum Aktion
{
    Undo, Redo, Copy, Cut, Paste, Delete, Rotate, RotateBack, FlipHorizontal, FlipVertical, Crop, Resize,
    Zoom, ZoomReset, Save, SaveAs, Open, Print, Export, Share, Select, SelectAll, Deselect, Group, Ungroup,
    Front, Back, Lock, Unlock, Duplicate, Align, Invert, Grayscale, Sepia, Brighten, Darken, Sharpen, Blur, Clear,
}

/// <summary>Art einer Rahmen-Markierung: Rahmen, gefülltes Rechteck, Kreis, verpixelt, Farben umgekehrt.</summary>
public enum Form
{
    Freehand, FreehandFilled, Square, SquareFilled, Circle,
}
