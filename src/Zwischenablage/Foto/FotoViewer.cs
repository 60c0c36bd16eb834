using System.Collections.Generic;
using Zwischenablage.Foto;

namespace ClipboardApp;

/// <summary>Anzeige-Bezeichnungen der Werkzeuge und Tasten-Funktionen im Bildeditor (deutsch).</summary>
public static class MenuLabels
{
    public static readonly Dictionary<Werkzeug, string> ToolLabels = new()
    {
        [Werkzeug.Pen] = Translator.Translate("Stift"),
        [Werkzeug.PenThick] = Translator.Translate("Linie"),
        [Werkzeug.Marker] = Translator.Translate("Pfeil"),
        [Werkzeug.MarkerThick] = Translator.Translate("Rahmen"),
        [Werkzeug.Brush] = Translator.Translate("Rechteck (gefüllt)"),
        [Werkzeug.BrushThick] = Translator.Translate("Kreis"),
        [Werkzeug.Eraser] = Translator.Translate("Textmarker"),
        [Werkzeug.TextTool] = Translator.Translate("Text"),
        [Werkzeug.EllipseThick] = Translator.Translate("Verpixeln"),
        [Werkzeug.TextToolThick] = Translator.Translate("Nummerierung"),
        [Werkzeug.Pixelate] = Translator.Translate("Farben umkehren"),
        [Werkzeug.EraserThick] = Translator.Translate("Auswahl verschieben"),
        [Werkzeug.Line] = Translator.Translate("Rückgängig"),
        [Werkzeug.Arrow] = Translator.Translate("Wiederholen"),
        [Werkzeug.LineThick] = Translator.Translate("Kopieren"),
        [Werkzeug.Rectangle] = Translator.Translate("Speichern"),
        [Werkzeug.RectangleThick] = Translator.Translate("Schließen"),
        [Werkzeug.Ellipse] = Translator.Translate("Öffnen mit …"),
        [Werkzeug.ArrowThick] = Translator.Translate("Auf dem Bildschirm anheften"),
        [Werkzeug.BlurTool] = Translator.Translate("Strich dicker"),
        [Werkzeug.BlurToolThick] = Translator.Translate("Strich dünner"),
        [Werkzeug.PixelateThick] = Translator.Translate("Übernehmen"),
    };

    /// <summary>Bezeichnungen der Tasten-Funktionen.</summary>
    public static readonly Dictionary<Aktion, string> ActionLabels = new()
    {
        [Aktion.Undo] = Translator.Translate("Stift"),
        [Aktion.Redo] = Translator.Translate("Linie"),
        [Aktion.Copy] = Translator.Translate("Pfeil"),
        [Aktion.Cut] = Translator.Translate("Rahmen"),
        [Aktion.Paste] = Translator.Translate("Rechteck (gefüllt)"),
        [Aktion.Delete] = Translator.Translate("Kreis"),
        [Aktion.Rotate] = Translator.Translate("Textmarker"),
        [Aktion.RotateBack] = Translator.Translate("Text"),
        [Aktion.FlipHorizontal] = Translator.Translate("Verpixeln"),
        [Aktion.FlipVertical] = Translator.Translate("Nummerierung"),
        [Aktion.Crop] = Translator.Translate("Farben umkehren"),
        [Aktion.Resize] = Translator.Translate("Auswahl verschieben"),
        [Aktion.Zoom] = Translator.Translate("Rückgängig"),
        [Aktion.ZoomReset] = Translator.Translate("Wiederholen"),
        [Aktion.Save] = Translator.Translate("Kopieren"),
        [Aktion.SaveAs] = Translator.Translate("Speichern"),
        [Aktion.Open] = Translator.Translate("Schließen"),
        [Aktion.Print] = Translator.Translate("Öffnen mit …"),
        [Aktion.Export] = Translator.Translate("Anheften"),
        [Aktion.Share] = Translator.Translate("Strich dicker"),
        [Aktion.Select] = Translator.Translate("Strich dünner"),
        [Aktion.SelectAll] = Translator.Translate("Übernehmen (kopieren und schließen)"),
        [Aktion.Deselect] = Translator.Translate("Abbrechen"),
        [Aktion.Group] = Translator.Translate("Werkzeug abschließen"),
        [Aktion.Ungroup] = Translator.Translate("Alles auswählen"),
        [Aktion.Front] = Translator.Translate("Seitenleiste ein/aus"),
        [Aktion.Back] = Translator.Translate("Farbe vom Bildschirm nehmen"),
        [Aktion.Lock] = Translator.Translate("Auswahl nach oben"),
        [Aktion.Unlock] = Translator.Translate("Auswahl nach unten"),
        [Aktion.Duplicate] = Translator.Translate("Auswahl nach links"),
        [Aktion.Align] = Translator.Translate("Auswahl nach rechts"),
        [Aktion.Invert] = Translator.Translate("Auswahl oben vergrößern"),
        [Aktion.Grayscale] = Translator.Translate("Auswahl unten vergrößern"),
        [Aktion.Sepia] = Translator.Translate("Auswahl links vergrößern"),
        [Aktion.Brighten] = Translator.Translate("Auswahl rechts vergrößern"),
        [Aktion.Darken] = Translator.Translate("Auswahl symmetrisch höher"),
        [Aktion.Sharpen] = Translator.Translate("Auswahl symmetrisch flacher"),
        [Aktion.Blur] = Translator.Translate("Auswahl symmetrisch schmaler"),
        [Aktion.Clear] = Translator.Translate("Auswahl symmetrisch breiter"),
    };
}
