using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Media.Stickers;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La caricatura: mientras se dibuja, en vez del splash se ve al artista trabajando; al terminar, el
/// dibujo se traza sobre la pantalla de compartir y después se colorea.
/// </summary>
public partial class VentanaCabina
{
    /// <summary>La caricatura espera con el vídeo del artista, si está instalado.</summary>
    private bool EsperaConArtista =>
        _acciones?.Modo == ModoCaptura.Caricatura && VideoDeLaEspera.IsFile && File.Exists(VideoDeLaEspera.LocalPath);

    /// <summary>
    /// Index into PasosDelArtista; it restarts at 0 each time the wait is shown.
    /// </summary>
    private int _pasoDelArtista;

    /// <summary>Pone (o deja puesta) la espera del artista, con el estado del paso en curso.</summary>
    private void MostrarLaEsperaDelArtista(string? titulo)
    {
        TituloDelArtista.Text = titulo ?? Textos.T("Cab_Caricatura_Dibujando");
        // Already shown: only the title changes, and video, step and timer keep running.
        if (EsperaDelArtista.Visibility == Visibility.Visible) return;

        CajaAvisoCaptura.Visibility = Visibility.Hidden;
        _pasoDelArtista = 0;
        PasoDelArtista.Text = Textos.T(PasosDelArtista[0]);
        // El vídeo tarda un instante en dar la primera imagen: la tapa negra se va cuando ya la hay.
        TapaDelArtista.BeginAnimation(OpacityProperty, null);
        TapaDelArtista.Opacity = 1;
        // Detaching before attaching keeps a repeated show from subscribing the handler twice.
        VideoDelArtista.MediaOpened -= AlAbrirElVideoDelArtista;
        VideoDelArtista.MediaOpened += AlAbrirElVideoDelArtista;
        VideoDelArtista.MediaEnded -= AlAcabarElVideoDelArtista;
        VideoDelArtista.MediaEnded += AlAcabarElVideoDelArtista;
        VideoDelArtista.Source = VideoDeLaEspera;
        VideoDelArtista.Play();
        EsperaDelArtista.Visibility = Visibility.Visible;

        // The old timer is stopped so two timers never advance the steps.
        _relojDelArtista?.Parar();
        _relojDelArtista = new DispatcherTimerLigero(TimeSpan.FromSeconds(SegundosPorPaso), () =>
        {
            // It stops at the last step and stays there.
            if (_pasoDelArtista < PasosDelArtista.Length - 1) _pasoDelArtista++;
            PasoDelArtista.Text = Textos.T(PasosDelArtista[_pasoDelArtista]);
            return false;
        });
    }

    private void AlAbrirElVideoDelArtista(object? sender, RoutedEventArgs e) =>
        TapaDelArtista.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TapaDelVideo));

    private void AlAcabarElVideoDelArtista(object? sender, RoutedEventArgs e)
    {
        // Rewinding on end makes the video loop.
        VideoDelArtista.Position = TimeSpan.Zero;
        VideoDelArtista.Play();
    }

    private void QuitarLaEsperaDelArtista()
    {
        // Not shown, so there is no timer, handler or video to undo.
        if (EsperaDelArtista.Visibility != Visibility.Visible) return;
        _relojDelArtista?.Parar();
        _relojDelArtista = null;
        VideoDelArtista.MediaOpened -= AlAbrirElVideoDelArtista;
        VideoDelArtista.MediaEnded -= AlAcabarElVideoDelArtista;
        VideoDelArtista.Stop();
        VideoDelArtista.Source = null;
        EsperaDelArtista.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Traza el dibujo de la caricatura sobre la copia, trazo a trazo a ritmo constante, y luego deja
    /// aparecer la copia en color por encima.
    /// </summary>
    private void DibujarLaCaricatura(DibujoEnTrazos dibujo)
    {
        QuitarElDibujo();
        var largo = dibujo.Largo;
        // A drawing with zero total length shows nothing; this also avoids dividing by zero in the
        // timings below.
        if (largo <= 0) return;

        TrazosDeLaCaricatura.Width = dibujo.Ancho;
        TrazosDeLaCaricatura.Height = dibujo.Alto;
        TrazosDeLaCaricatura.Children.Add(new Rectangle { Width = dibujo.Ancho, Height = dibujo.Alto, Fill = Brushes.White });
        // Thickness scales with the larger side, with a minimum of 2: 1200 px gives 4, and 450 px
        // gives 1.5, raised to 2.
        var grosor = Math.Max(2, Math.Max(dibujo.Ancho, dibujo.Alto) / 300.0);
        var recorrido = 0d;
        foreach (var trazo in dibujo.Trazos)
        {
            var tramo = DibujoEnTrazos.LargoDe(trazo);
            // Zero-length strokes are skipped, since they would give an empty dash and a
            // zero-length animation.
            if (tramo <= 0) continue;
            var linea = new Polyline
            {
                Stroke = Brushes.Black,
                StrokeThickness = grosor,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            // Coordinates come as flat x,y pairs; an odd trailing value is ignored.
            for (var i = 0; i + 1 < trazo.Length; i += 2) linea.Points.Add(new Point(trazo[i], trazo[i + 1]));

            // El guion mide lo que el trazo (en grosores) y se va corriendo hasta dejarlo entero.
            var enGrosores = tramo / grosor;
            linea.StrokeDashArray = new DoubleCollection { enGrosores, enGrosores };
            // An offset of one full dash puts the gap over the line, so the line starts hidden.
            linea.StrokeDashOffset = enGrosores;
            // The duration is its share of the total: a stroke of 250 out of 1000, with a 10 s
            // total, takes 2.5 s.
            linea.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(enGrosores, 0,
                TimeSpan.FromTicks((long)(DuracionDelTrazo.Ticks * tramo / largo)))
            {
                // Each stroke starts once the previous ones have finished, so they play in order
                // and the last one ends at DuracionDelTrazo.
                BeginTime = TimeSpan.FromTicks((long)(DuracionDelTrazo.Ticks * recorrido / largo)),
                FillBehavior = FillBehavior.HoldEnd,
            });
            recorrido += tramo;
            TrazosDeLaCaricatura.Children.Add(linea);
        }

        DibujoDeLaCaricatura.Opacity = 1;
        DibujoDeLaCaricatura.Visibility = Visibility.Visible;
        // Terminado el trazo, el dibujo se desvanece y queda la copia en color.
        DibujoDeLaCaricatura.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, DuracionDelColor)
        {
            BeginTime = DuracionDelTrazo,
            FillBehavior = FillBehavior.HoldEnd,
        });
    }

    private void QuitarElDibujo()
    {
        // The animation is cleared so that a later Opacity = 1 is not overridden by a held 0.
        DibujoDeLaCaricatura.BeginAnimation(OpacityProperty, null);
        DibujoDeLaCaricatura.Visibility = Visibility.Collapsed;
        TrazosDeLaCaricatura.Children.Clear();
    }
}
