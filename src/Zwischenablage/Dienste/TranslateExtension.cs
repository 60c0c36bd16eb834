/*
 * Lets XAML name a translation key; ProvideValue returns that key translated by Translator at the
 * time the markup is evaluated.
 */
using System;
using System.Windows.Markup;

namespace Zwischenablage.Dienste;

[MarkupExtensionReturnType(typeof(string))]
public sealed class TranslateExtension : MarkupExtension
{
    private readonly string Schluessel;

    public TranslateExtension(string Schluessel)
    {
        this.Schluessel = Schluessel;
    }

    public override object ProvideValue(IServiceProvider Anbieter) => global::ClipboardApp.Translator.Translate(Schluessel);
}
