using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorvoTec.App.Controles;

public sealed partial class SpinningCoin
{
    /// <summary>El GIF de la moneda, entre los recursos del programa.</summary>
    static readonly Uri Recurso = new("pack://application:,,,/Recursos/moneda.gif");

    /// <summary>
    ///     Los fotogramas del GIF, reducidos a <see cref="FrameSide"/> y congelados, con la duración de cada uno
    ///     (la escrita en el GIF, en centésimas; 100 ms si falta). Sin recurso legible, ninguno.
    /// </summary>
    static (IReadOnlyList<BitmapSource> Frames, IReadOnlyList<TimeSpan> Durations) Decode()
    {
        var frames = new List<BitmapSource>();
        var durations = new List<TimeSpan>();
        try
        {
            // With no stream there are no frames, and Start then shows nothing.
            using var flujo = Application.GetResourceStream(Recurso)?.Stream;
            if (flujo is null) return (frames, durations);
            // OnLoad reads all pixel data now, so the frames stay usable after the stream is
            // disposed at the end of the try.
            var decoder = new GifBitmapDecoder(flujo, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            foreach (var fotograma in decoder.Frames)
            {
                BitmapSource imagen = fotograma;
                if (imagen.PixelWidth > FrameSide)
                {
                    // Frames are only ever shrunk. A frame 192 pixels wide gets a scale of 0.5 and
                    // becomes 96; smaller frames keep their size.
                    var escala = (double)FrameSide / imagen.PixelWidth;
                    imagen = new TransformedBitmap(imagen, new ScaleTransform(escala, escala));
                }
                // Frozen frames can be shared by every coin through the static Lazy and used off
                // the thread that decoded them.
                imagen.Freeze();
                frames.Add(imagen);
                // The GIF delay is in hundredths of a second. A delay of 4 gives 40 ms; 0 or a
                // missing delay gives 10, which is 100 ms.
                var centesimas = (fotograma.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay") is ushort d && d > 0 ? d : 10;
                durations.Add(TimeSpan.FromMilliseconds(centesimas * 10));
            }
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException or FileFormatException)
        {
            // Partial results are dropped, so both lists always have the same length and any
            // failure means no animation at all.
            frames.Clear();
            durations.Clear();
        }
        return (frames, durations);
    }
}
