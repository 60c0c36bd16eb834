namespace Zwischenablage.Foto;

/// <summary>Werkzeuge und Knöpfe des Bildeditors. Die Einstellungen speichern sie als Zahl;
/// ohne Plus stehen Auswahl verschieben und die Zahlen 10 bis 12 (Speichern, Schließen, Öffnen mit) offen.</summary>
public enum Werkzeug
{
    /// <summary>
    /// Settings store tools by their number, as in "1,99,x,-2,11" giving Line and Close. New
    /// members go only at the end, or stored lists change meaning.
    /// </summary>
    Pen, Line, Arrow, Frame, FilledRectangle, Circle, Highlighter, MoveSelection, Text, Counter,
    Save, Close, OpenWith, Pixelate, Undo, Copy, Redo, Pin,
    Thicker, Thinner, Invert, Accept,
}

/// <summary>Tasten-Funktionen des Bildeditors, Bezeichnungen in <c>MenuLabels.ActionLabels</c>.</summary>
public enum Aktion
{
    Pen, Line, Arrow, Frame, FilledRectangle, Circle, Highlighter, Text, Pixelate, Counter, Invert, MoveSelection,
    Undo, Redo, Copy, Save, Close, OpenWith, Pin, Thicker, Thinner, Accept, Cancel, FinishTool, SelectAll,
    ToggleSidebar, PickColor, MoveUp, MoveDown, MoveLeft, MoveRight, GrowUp, GrowDown, GrowLeft, GrowRight, Taller, Shorter, Narrower, Wider,
}

/// <summary>Art einer Rahmen-Markierung: Rahmen, gefülltes Rechteck, Kreis, verpixelt, Farben umgekehrt.</summary>
public enum Form
{
    Frame, FilledRectangle, Circle, Pixelated, Inverted,
}
