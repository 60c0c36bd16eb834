using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Zwischenablage.Foto;

namespace App.Distribution;

/// <summary>
/// Die Symbole der Werkzeug-Symbolleiste.
/// </summary>
public static class ToolIcons
{
    // Die Pfaddaten beschreiben jedes Symbol in einer 24x24-Box, der Pfad skaliert es auf 18x18 px.

    /// <summary>Das Symbol eines Werkzeugs.</summary>
    /// <returns>Der Pfad in der Farbe des Pinsels, ohne Trefferpruefung, damit die Klicks den Knopf erreichen.</returns>
    public static Path CreateIcon(Werkzeug werkzeug, Brush pinsel)
    {
        (string d, bool gefuellt) = Symbol(werkzeug);
        // Stretch Uniform fits the path's own bounds into 18x18, not the 24x24 box. Circles end
        // their arc 0.01 away from the start, because an arc whose end equals its start draws
        // nothing. Filled symbols get no stroke and others no fill. Tools without a case fall back
        // to a plain square.
        return CreateIconPath(d, gefuellt, pinsel);
    }

    /// <summary>Pfaddaten und Fuellung zu einem Werkzeug. Die Fuellung ist eine Eigenheit einzelner Symbole.</summary>
    /// <returns>Die Pfaddaten und ob der Pfad gefuellt statt gestrichen ist.</returns>
    private static (string D, bool Gefuellt) Symbol(Werkzeug werkzeug) => werkzeug switch
    {
        Werkzeug.Pen => ("M4 20l3.5-1L18 8.5 15.5 6 5 16.5zM15.5 6L18 3.5l2.5 2.5L18 8.5", false),
        Werkzeug.Line => ("M5 19L19 5", false),
        Werkzeug.Arrow => ("M5 19L18 6M10 6h8v8", false),
        Werkzeug.Frame => ("M4 6h16v12H4z", false),
        Werkzeug.FilledRectangle => ("M4 6h16v12H4z", true),
        Werkzeug.Circle => ("M12 4a8 8 0 1 0 0.01 0z", false),
        Werkzeug.Highlighter => ("M6 17l3-1 9-9-2-2-9 9zM4 21h16", false),
        Werkzeug.Text => ("M5 5h14M12 5v14M9 19h6", false),
        Werkzeug.Pixelate => ("M4 4h5v5H4zM15 4h5v5h-5zM9.5 9.5h5v5h-5zM4 15h5v5H4zM15 15h5v5h-5z", true),
        Werkzeug.Counter => ("M12 3a9 9 0 1 0 0.01 0zM10.5 8.5l2-1.5v10", false),
        Werkzeug.Invert => ("M12 3a9 9 0 1 0 0.01 0zM12 3v18", false),
        Werkzeug.MoveSelection => ("M12 3v18M3 12h18M12 3l-3 3M12 3l3 3M12 21l-3-3M12 21l3-3M3 12l3-3M3 12l3 3M21 12l-3-3M21 12l-3 3", false),
        Werkzeug.Undo => ("M9 14L4 9l5-5M4 9h10a6 6 0 0 1 0 12h-3", false),
        Werkzeug.Redo => ("M15 14l5-5-5-5M20 9H10a6 6 0 0 0 0 12h3", false),
        Werkzeug.Copy => ("M9 9h11v11H9zM5 15V4h11", false),
        Werkzeug.Save => ("M5 4h11l3 3v13H5zM8 4v5h7V4M8 20v-6h8v6", false),
        Werkzeug.Close => ("M6 6l12 12M18 6L6 18", false),
        Werkzeug.OpenWith => ("M14 4h6v6M20 4l-9 9M18 14v6H4V6h6", false),
        Werkzeug.Pin => ("M15 3l6 6-3 1-4 4 1 5-2 2-4-4-5 5-1-1 5-5-4-4 2-2 5 1 4-4z", true),
        Werkzeug.Thicker => ("M12 5v14M5 12h14", false),
        Werkzeug.Thinner => ("M5 12h14", false),
        Werkzeug.Accept => ("M4 12l5 5L20 6", false),
        _ => ("M4 4h16v16H4z", false)
    };

    /// <summary>
    /// Ein SVG-Pfad als Pfad in der Farbe des Pinsels, gefuellt oder gestrichen, ohne Trefferpruefung,
    /// damit die Klicks in den Knoepfen bleiben. stroke-width 2, rund, wie die SVGs gearbeitet sind.
    /// </summary>
    /// <returns>Der Pfad in 18x18 px, in seinem Platz zentriert.</returns>
    public static Path CreateIconPath(string d, bool gefuellt, Brush pinsel) => new()
    {
        Data = Geometry.Parse(d),
        Width = 18,
        Height = 18,
        Stretch = Stretch.Uniform,
        Stroke = gefuellt ? null : pinsel,
        Fill = gefuellt ? pinsel : null,
        StrokeThickness = 2,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        IsHitTestVisible = false
    };
}
