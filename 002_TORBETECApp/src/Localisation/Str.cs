using Microsoft.UI.Xaml.Markup;

namespace TORBETEC.App.Localisation;

/// <summary>A one-shot lookup in XAML: <c>{loc:Str Key=Common.Cancel}</c> gives that key's text in the current language.</summary>
[MarkupExtensionReturnType(ReturnType = typeof(string))]
public sealed class Str : MarkupExtension
{
    public string Key { get; set; } = "";

    protected override object ProvideValue() => LanguageService.Get(Key);
}
