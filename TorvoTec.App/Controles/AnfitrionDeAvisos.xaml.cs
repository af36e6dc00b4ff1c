using System;
using System.Linq;
using System.Windows.Controls;
using TorvoTec.App.Cabina;
using TorvoTec.Printing;

namespace TorvoTec.App.Controles;

/// <summary>
/// La capa de los avisos, que flotan por encima de la cabina sin tocarla. Aquí
/// se apilan, se limitan y se retiran; la alerta de imprimir tiene su propio
/// sitio en la pila y no cuenta como un aviso más.
/// </summary>
public partial class AnfitrionDeAvisos : UserControl
{
    private const int MaximoVisibles = 3;
    private AlertaDeImpresion? _impresion;

    public AnfitrionDeAvisos() => InitializeComponent();

    public bool HayAlertaDeImpresion => _impresion is not null;

    /// <summary>
    /// Lleva la alerta de imprimir detrás del progreso de la impresora: se abre
    /// con el inicio del trabajo, cambia de etapa con cada señal y se cierra si
    /// el trabajo falla.
    /// </summary>
    public void SeguirLaImpresion(ProgresoDeImpresion progreso)
    {
        if (progreso.Tipo == TipoDeProgreso.Fallo)
        {
            _impresion?.CerrarAhora();
            return;
        }

        if (progreso.Tipo == TipoDeProgreso.Empieza)
        {
            _impresion?.CerrarAhora();
            var aviso = new AlertaDeImpresion(progreso.EsWcm);
            aviso.Cerrado += (_, _) =>
            {
                Pila.Children.Remove(aviso);
                if (ReferenceEquals(_impresion, aviso)) _impresion = null;
            };
            _impresion = aviso;
            Pila.Children.Add(aviso);
            return;
        }

        _impresion?.Avanzar(progreso.Etapa, progreso.Incidencia);
    }

    public void Mostrar(TipoDeAviso tipo, string texto, string? titulo = null)
    {
        // Dos avisos iguales uno encima de otro no dicen más que uno.
        if (Pila.Children.OfType<Toast>().Any(t => t.EsElMismo(tipo, titulo, texto))) return;

        var toast = new Toast(tipo, titulo, texto);
        toast.Cerrado += (_, _) => Pila.Children.Remove(toast);
        Pila.Children.Add(toast);

        // Por encima del tope se va por la antigüedad: lo más viejo está viéndose hace más.
        while (Pila.Children.OfType<Toast>().Count() > MaximoVisibles)
            if (Pila.Children.OfType<Toast>().First() is { } mas_viejo) mas_viejo.CerrarAhora();
    }
}
