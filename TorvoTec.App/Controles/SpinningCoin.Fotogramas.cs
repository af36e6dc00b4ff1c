using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorvoTec.App.Controles;

public sealed partial class SpinningCoin
{
    /// <summary>La GIF della moneta, tra le risorse del programma.</summary>
    static readonly Uri Risorsa = new("pack://application:,,,/Recursos/moneda.gif");

    /// <summary>
    ///     I fotogrammi della GIF, ridotti a <see cref="FrameSide"/> e congelati, con la durata di ognuno
    ///     (quella scritta nella GIF, in centesimi; 100 ms se manca). Senza risorsa leggibile, nessuno.
    /// </summary>
    static (IReadOnlyList<BitmapSource> Frames, IReadOnlyList<TimeSpan> Durations) Decode()
    {
        var frames = new List<BitmapSource>();
        var durations = new List<TimeSpan>();
        try
        {
            using var flusso = Application.GetResourceStream(Risorsa)?.Stream;
            if (flusso is null) return (frames, durations);
            var decoder = new GifBitmapDecoder(flusso, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            foreach (var fotogramma in decoder.Frames)
            {
                BitmapSource immagine = fotogramma;
                if (immagine.PixelWidth > FrameSide)
                {
                    var scala = (double)FrameSide / immagine.PixelWidth;
                    immagine = new TransformedBitmap(immagine, new ScaleTransform(scala, scala));
                }
                immagine.Freeze();
                frames.Add(immagine);
                var centesimi = (fotogramma.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay") is ushort d && d > 0 ? d : 10;
                durations.Add(TimeSpan.FromMilliseconds(centesimi * 10));
            }
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException or FileFormatException)
        {
            frames.Clear();
            durations.Clear();
        }
        return (frames, durations);
    }
}
