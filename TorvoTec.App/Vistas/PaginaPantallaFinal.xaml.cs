/*
 * Settings page for what the guest sees when a session ends. It shows the print-button toggle, the
 * wait toggle and the wait duration, writes user changes into the shared screen and print settings
 * objects, calls the save callback and rebuilds a status summary. The constructor fills the
 * controls from the settings before any handlers are attached. A summary is redrawn after each
 * change and whenever the language changes.
 */
using System.Windows;
using System.Windows.Controls;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using Material.Icons;

namespace TorvoTec.App.Vistas;

/// <summary>
/// Las dos decisiones que cierran el recorrido de la cabina y el resumen que las repite:
/// qué ve el invitado al terminar y si lo devuelve a la categoría inicial.
/// </summary>
public partial class PaginaPantallaFinal : UserControl
{
    private readonly PantallaCompartir _pantalla;
    private readonly ConfiguracionImpresion _impresion;
    private readonly ConfiguracionCompartir? _compartir;
    private readonly Action _guardarEvento;
    /// <summary>
    /// Set to true while the constructor fills the controls, so that the save methods ignore any
    /// events raised during setup and the stored values are not written back.
    /// </summary>
    private bool _cargando = true;

    public PaginaPantallaFinal(PantallaCompartir pantalla, ConfiguracionImpresion impresion,
        Action guardarEvento, ConfiguracionCompartir? compartir = null)
    {
        InitializeComponent();
        _pantalla = pantalla;
        _impresion = impresion;
        _compartir = compartir;
        _guardarEvento = guardarEvento;

        InterruptorBotonImprimir.IsChecked = impresion.MostrarBotonImprimir;
        InterruptorEspera.IsChecked = pantalla.EsperaActiva;
        DuracionDeLaEspera.Valor = pantalla.EsperaEfectiva();
        // Sets the duration control's enabled state and draws the first summary before _cargando
        // is cleared.
        ActualizarLaEspera();
        _cargando = false;

        InterruptorBotonImprimir.Click += (_, _) => GuardarElBoton();
        InterruptorEspera.Click += (_, _) => GuardarLaEspera();
        DuracionDeLaEspera.ValorCambiado += (_, _) => GuardarLaEspera();

        Textos.AlCambiarElIdioma(this, PintarElResumen);
    }

    private void ActualizarLaEspera()
    {
        // The duration can only be edited while the wait toggle is on. An unset (null) toggle
        // counts as off.
        DuracionDeLaEspera.IsEnabled = InterruptorEspera.IsChecked == true;
        PintarElResumen();
    }

    private void PintarElResumen()
    {
        // The list is cleared and fully rebuilt, so repeated calls never leave duplicate lines.
        Resumen.Children.Clear();
        Add(MaterialIconKind.PartyPopper, "PincelMarcaSobreOscuro",
            Textos.T(App.ModosPro ? "Fin_Resumen_Copia" : "Fin_Resumen_CopiaFoto"));
        Add(MaterialIconKind.Refresh, "PincelMarcaSobreOscuro", Textos.T("Fin_Resumen_Repetir"));
        var conBoton = InterruptorBotonImprimir.IsChecked == true;
        Add(MaterialIconKind.Printer, conBoton ? "PincelMarcaSobreOscuro" : "PincelTextoTenue",
            Textos.T(conBoton ? "Fin_Resumen_ConBoton" : "Fin_Resumen_SinBoton"));
        if (_impresion.ImprimirAutomaticamente)
            Add(MaterialIconKind.PrinterPosPlay, "PincelMarcaSobreOscuro", Textos.T("Fin_Resumen_Automatica"));
        if (_compartir is not null)
            Add(MaterialIconKind.QrcodeScan,
                _compartir.QrLocal ? "PincelMarcaSobreOscuro" : "PincelTextoTenue",
                Textos.T(_compartir.QrLocal ? "Fin_Resumen_ConQr" : "Fin_Resumen_SinQr"));
        Add(MaterialIconKind.HomeRemove, "PincelMarcaSobreOscuro",
            InterruptorEspera.IsChecked == true
                ? Textos.T("Fin_TextoActiva", (int)Math.Round(DuracionDeLaEspera.Valor))
                : Textos.T("Fin_TextoApagada"));
        // Warns when there is neither a print button nor automatic printing, which leaves the
        // guest with no way to print.
        if (InterruptorBotonImprimir.IsChecked != true && !_impresion.ImprimirAutomaticamente)
            Resumen.Children.Add(LineaDeEstado.Crear(MaterialIconKind.AlertOutline, "PincelAviso",
                Textos.T("Imp_SinFormaDeImprimir")));
    }

    private void GuardarLaEspera()
    {
        if (_cargando) return;
        _pantalla.EsperaActiva = InterruptorEspera.IsChecked == true;
        // Rounds the value and then limits it to 5–120 seconds. For example, 3.6 becomes 4 and
        // then 5, and 130 becomes 120.
        _pantalla.SegundosDeEspera = Math.Clamp((int)Math.Round(DuracionDeLaEspera.Valor), 5, 120);
        // Redraws the summary so that it shows the new seconds and the duration control's enabled
        // state.
        ActualizarLaEspera();
        _guardarEvento();
    }

    private void GuardarElBoton()
    {
        if (_cargando) return;
        _impresion.MostrarBotonImprimir = InterruptorBotonImprimir.IsChecked == true;
        _guardarEvento();
        PintarElResumen();
        // Also shows a popup alert, as well as the summary line, at the moment the last way to
        // print is turned off.
        if (!_impresion.MostrarBotonImprimir && !_impresion.ImprimirAutomaticamente)
            Alertas.Aviso(Textos.T("Imp_SinFormaDeImprimir"));
    }

    private void Add(MaterialIconKind icono, string pincel, string texto)
        => Resumen.Children.Add(LineaDeEstado.Crear(icono, pincel, texto));
}
