using System.Windows;
using System.Windows.Shapes;
using Material.Icons;
using TorvoTec.Core;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.App.Controles;

/// <summary>
/// Cómo está una impresora: el nombre, el punto con el color de su estado y la
/// etiqueta del estado; y, si la hay, la segunda de la misma posición.
/// </summary>
public partial class TarjetaDeImpresora : System.Windows.Controls.UserControl
{
    // Lo último que se mostró, para repintarlo cuando cambia el idioma.
    (Impresora Impresora, EstadoDeImpresora Estado, Impresora? Segunda, EstadoDeImpresora EstadoSegunda)? _ultimo;

    public TarjetaDeImpresora()
    {
        InitializeComponent();
        // On a language change the last call is repeated with the new texts. Before the first
        // Mostrar there is nothing to repaint.
        Idiomas.Textos.AlCambiarElIdioma(this, () =>
        {
            if (_ultimo is { } u)
                Mostrar(u.Impresora, u.Estado, u.Segunda, u.EstadoSegunda);
        });
    }

    /// <summary>
    /// Sin la zona de nombre y estado y con márgenes más estrechos.
    /// </summary>
    public bool Compacto
    {
        set
        {
            ZonaDeTextos.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            Raiz.Margin = value
                ? new System.Windows.Thickness(2, 6, 2, 6)
                : new System.Windows.Thickness(6);
        }
    }

    /// <summary>
    /// Pinta una posición: la impresora de delante, y la segunda si la hay.
    /// </summary>
    public void Mostrar(Impresora impresora, EstadoDeImpresora estado,
                        Impresora? segunda = null, EstadoDeImpresora estadoSegunda = default)
    {
        // The call is stored before painting, so a language change repeats exactly this call.
        _ultimo = (impresora, estado, segunda, estadoSegunda);
        // Any state other than SinConfigurar counts as a position with a printer.
        var ocupada = estado != EstadoDeImpresora.SinConfigurar;
        // Una posición sin impresora no tiene nombre que poner: dice lo de siempre.
        Nombre.Text = ocupada ? NombreDe(impresora) : Idiomas.Textos.T("Ui_Impresora");
        Pintar(Punto, Estado, estado);
        Icono.Kind = estado == EstadoDeImpresora.SinConexion
            ? MaterialIconKind.PrinterOffOutline
            : MaterialIconKind.PrinterOutline;
        // The tooltip reads Estado.Text, so it must come after Pintar has written that text.
        ToolTip = $"{Nombre.Text}: {Estado.Text}";

        var hay = segunda != null;
        FilaSegunda.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;
        // Without a second printer the row is only hidden; its earlier text stays but is not seen.
        if (!hay) return;

        Pintar(PuntoSegunda, EstadoSegunda, estadoSegunda);
        // Pintar writes the plain label, and this line adds the prefix. The tooltip line below
        // then repeats the prefixed text.
        EstadoSegunda.Text = $"{Idiomas.Textos.T("Ui_Impresora_Secundaria")}: {EstadoSegunda.Text}";
        ToolTip += $"\n{NombreDe(segunda!)}: {EstadoSegunda.Text}";
    }

    // El nombre con el que se pinta una impresora: las DNP WCM, con su modelo
    // entre paréntesis; las demás, su nombre, o «sin configurar» si no lo tienen.
    static string NombreDe(Impresora impresora) =>
        impresora.Tipo == TipoDeImpresora.DnpWcm
            ? $"DNP WCM Plus ({impresora.DnpWcm.Modelo})"
            : impresora.Nombre ?? Idiomas.Textos.T("Cab_SinConfigurar");

    // De qué color se pinta el punto de cada estado, y qué dice la etiqueta.
    static void Pintar(System.Windows.Shapes.Shape punto, System.Windows.Controls.TextBlock texto, EstadoDeImpresora estado)
    {
        // Trim removes parentheses only at the ends of the text, not inside it.
        var (recurso, etiqueta) = estado switch
        {
            EstadoDeImpresora.Conectada => ("PincelExito", Idiomas.Textos.T("Edi_Estado_Conectada").Trim('(', ')')),
            EstadoDeImpresora.SinConexion => ("PincelError", Idiomas.Textos.T("Edi_Estado_Desconectada").Trim('(', ')')),
            EstadoDeImpresora.Desconocido => ("PincelAviso", Idiomas.Textos.T("Hud_Camara_Buscando_Detalle")),
            _ => ("PincelTextoTenue", Idiomas.Textos.T("Cab_SinConfigurar")),
        };
        // A resource reference, not a fixed brush, makes the dot follow a theme change.
        punto.SetResourceReference(Shape.FillProperty, recurso);
        texto.Text = etiqueta;
    }
}
