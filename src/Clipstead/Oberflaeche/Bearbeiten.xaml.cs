/*
 * Shows a draggable dialog holding the given text; the OK button or Ctrl+Enter stores the edited
 * text in Ergebnis and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Input;
namespace Zwischenablage.Oberflaeche;
/// <summary>Freier Texteditor für einen Textausschnitt. Rückgabe ist der (ggf. bearbeitete) Text.</summary>
public partial class Bearbeiten : Window
{
    public string Ergebnis { get; private set; } = "";
    public Bearbeiten(string text)
    {
        InitializeComponent();
        ContentTextBox.Text = text;
        RootGrid.MouseLeftButtonDown += (_, _) => DragMove();
        OkButton.Click += (_, _) => Schliessen();
        // Runs on Loaded, once the text box can take focus, and puts the caret after the last
        // character.
        Loaded += (_, _) => { ContentTextBox.Focus(); ContentTextBox.CaretIndex = ContentTextBox.Text.Length; };
        PreviewKeyDown += (s, e) =>
        {
            // Marked handled in the preview phase so the text box never receives this Enter.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { e.Handled = true; Schliessen(); }
        };
    }
    private void Schliessen()
    {
        Ergebnis = ContentTextBox.Text;
        DialogResult = true;
    }
}
