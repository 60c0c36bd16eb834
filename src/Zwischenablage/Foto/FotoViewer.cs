/*
 * Maps the image editor's tools and keyboard actions to display names, each passed once through
 * Translator.Translate. Both tables are static readonly dictionaries filled by their initializers
 * when the class is first used, so the translated strings stay fixed from then on. Tools and
 * actions share most names. The action table adds keys with no tool counterpart, such as
 * cancelling, select-all, sidebar toggle, colour picking and moving or resizing the selection. It
 * also uses a shorter label for Pin and a longer one for Accept.
 */
using System.Collections.Generic;
using Zwischenablage.Foto;

namespace ClipboardApp;

/// <summary>Anzeige-Bezeichnungen der Werkzeuge und Tasten-Funktionen im Bildeditor (deutsch).</summary>
public static class MenuLabels
{
    /// <summary>
    /// Indexed by Werkzeug. The dictionary indexer throws KeyNotFoundException for a member without
    /// an entry, while TryGetValue just returns false. Several keys, such as Undo, Save, Close or
    /// Thicker, name commands rather than drawing tools. For Pin and Accept this table holds a
    /// different text than ActionLabels under the same member name, so merging the two tables by
    /// name would change what the user sees.
    /// </summary>
    public static readonly Dictionary<Werkzeug, string> ToolLabels = new()
    {
        [Werkzeug.Pen] = Translator.Translate("Stift"),
        [Werkzeug.Line] = Translator.Translate("Linie"),
        [Werkzeug.Arrow] = Translator.Translate("Pfeil"),
        [Werkzeug.Frame] = Translator.Translate("Rahmen"),
        [Werkzeug.FilledRectangle] = Translator.Translate("Rechteck (gefüllt)"),
        [Werkzeug.Circle] = Translator.Translate("Kreis"),
        [Werkzeug.Highlighter] = Translator.Translate("Textmarker"),
        [Werkzeug.Text] = Translator.Translate("Text"),
        [Werkzeug.Pixelate] = Translator.Translate("Verpixeln"),
        [Werkzeug.Counter] = Translator.Translate("Nummerierung"),
        [Werkzeug.Invert] = Translator.Translate("Farben umkehren"),
        [Werkzeug.MoveSelection] = Translator.Translate("Auswahl verschieben"),
        [Werkzeug.Undo] = Translator.Translate("Rückgängig"),
        [Werkzeug.Redo] = Translator.Translate("Wiederholen"),
        [Werkzeug.Copy] = Translator.Translate("Kopieren"),
        [Werkzeug.Save] = Translator.Translate("Speichern"),
        [Werkzeug.Close] = Translator.Translate("Schließen"),
        [Werkzeug.OpenWith] = Translator.Translate("Öffnen mit …"),
        [Werkzeug.Pin] = Translator.Translate("Auf dem Bildschirm anheften"),
        [Werkzeug.Thicker] = Translator.Translate("Strich dicker"),
        [Werkzeug.Thinner] = Translator.Translate("Strich dünner"),
        [Werkzeug.Accept] = Translator.Translate("Übernehmen"),
    };

    /// <summary>Bezeichnungen der Tasten-Funktionen.</summary>
    public static readonly Dictionary<Aktion, string> ActionLabels = new()
    {
        [Aktion.Pen] = Translator.Translate("Stift"),
        [Aktion.Line] = Translator.Translate("Linie"),
        [Aktion.Arrow] = Translator.Translate("Pfeil"),
        [Aktion.Frame] = Translator.Translate("Rahmen"),
        [Aktion.FilledRectangle] = Translator.Translate("Rechteck (gefüllt)"),
        [Aktion.Circle] = Translator.Translate("Kreis"),
        [Aktion.Highlighter] = Translator.Translate("Textmarker"),
        [Aktion.Text] = Translator.Translate("Text"),
        [Aktion.Pixelate] = Translator.Translate("Verpixeln"),
        [Aktion.Counter] = Translator.Translate("Nummerierung"),
        [Aktion.Invert] = Translator.Translate("Farben umkehren"),
        [Aktion.MoveSelection] = Translator.Translate("Auswahl verschieben"),
        [Aktion.Undo] = Translator.Translate("Rückgängig"),
        [Aktion.Redo] = Translator.Translate("Wiederholen"),
        [Aktion.Copy] = Translator.Translate("Kopieren"),
        [Aktion.Save] = Translator.Translate("Speichern"),
        [Aktion.Close] = Translator.Translate("Schließen"),
        [Aktion.OpenWith] = Translator.Translate("Öffnen mit …"),
        [Aktion.Pin] = Translator.Translate("Anheften"),
        [Aktion.Thicker] = Translator.Translate("Strich dicker"),
        [Aktion.Thinner] = Translator.Translate("Strich dünner"),
        [Aktion.Accept] = Translator.Translate("Übernehmen (kopieren und schließen)"),
        [Aktion.Cancel] = Translator.Translate("Abbrechen"),
        [Aktion.FinishTool] = Translator.Translate("Werkzeug abschließen"),
        [Aktion.SelectAll] = Translator.Translate("Alles auswählen"),
        [Aktion.ToggleSidebar] = Translator.Translate("Seitenleiste ein/aus"),
        [Aktion.PickColor] = Translator.Translate("Farbe vom Bildschirm nehmen"),
        [Aktion.MoveUp] = Translator.Translate("Auswahl nach oben"),
        [Aktion.MoveDown] = Translator.Translate("Auswahl nach unten"),
        [Aktion.MoveLeft] = Translator.Translate("Auswahl nach links"),
        [Aktion.MoveRight] = Translator.Translate("Auswahl nach rechts"),
        [Aktion.GrowUp] = Translator.Translate("Auswahl oben vergrößern"),
        [Aktion.GrowDown] = Translator.Translate("Auswahl unten vergrößern"),
        [Aktion.GrowLeft] = Translator.Translate("Auswahl links vergrößern"),
        [Aktion.GrowRight] = Translator.Translate("Auswahl rechts vergrößern"),
        [Aktion.Taller] = Translator.Translate("Auswahl symmetrisch höher"),
        [Aktion.Shorter] = Translator.Translate("Auswahl symmetrisch flacher"),
        [Aktion.Narrower] = Translator.Translate("Auswahl symmetrisch schmaler"),
        [Aktion.Wider] = Translator.Translate("Auswahl symmetrisch breiter"),
    };
}
