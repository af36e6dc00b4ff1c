using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace TorvoTec.App.Idiomas;

/// <summary>
/// Saca un texto del catálogo del idioma, y si lo ponen en una propiedad de dependencia se
/// queda escuchando al catálogo, de modo que el texto cambie solo cuando cambie el idioma.
/// </summary>
/// <remarks>
/// En cualquier otro sitio devuelve el texto una sola vez.
/// </remarks>
public sealed class TExtension(string clave) : MarkupExtension
{
    /// <summary>La clave de la cadena: en XAML, <c>{i18n:T Cab_Ajustes}</c>.</summary>
    public string Clave { get; set; } = clave;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Outside a dependency-property target, or when no IProvideValueTarget service is
        // available, this falls through to the one-time text.
        var objetivo = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        if (objetivo?.TargetProperty is DependencyProperty)
            return ((Binding)Textos.CrearEnlace(Clave)).ProvideValue(serviceProvider);

        // The text is fixed here and does not follow later language changes.
        return Textos.T(Clave);
    }
}
