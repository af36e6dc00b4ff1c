/*
 * Checks the single-photo file operations: mirroring, quarter-turn rotation, opening with EXIF
 * orientation applied, reduction by halves, and QR generation with its badge options. Each file
 * operation takes a source and a target path and returns the path to carry on with. That is the
 * target when it wrote something, and the untouched source when the input is missing or there is
 * nothing to do, so calls can be chained without checks.
 */
using SkiaSharp;
using TorvoTec.Imaging;

namespace TorvoTec.Tests.Imaging;

public class FotoTests
{
    private static readonly SKColor Rojo = new(220, 20, 20), Azul = new(20, 20, 220);

    /// <summary>200x100: la mitad izquierda roja y la derecha azul.</summary>
    private static string Partida(Carpeta carpeta, string nombre = "foto.jpg")
        => Lienzos.Guardar(carpeta[nombre], 200, 100, Azul, c => c.Rect(Rojo, 0, 0, 100, 100));

    [Fact]
    public void ElEspejoYElGiroSeEscribenYUnGiroQueNoEsDeCuartosDejaLaFoto()
    {
        using var carpeta = new Carpeta();
        var foto = Partida(carpeta);

        // The target goes into a sub folder that does not exist yet. Mirroring moves the left red
        // half to the right.
        using (var espejo = SKBitmap.Decode(EspejoDeFoto.AplicarAFichero(foto, carpeta["sub/espejo.jpg"])))
        {
            Assert.True(Lienzos.Parece(espejo.GetPixel(20, 50), Azul));
            Assert.True(Lienzos.Parece(espejo.GetPixel(180, 50), Rojo));
        }
        // A 90° turn swaps the size to 100x200 and moves the left red half to the top, so the turn
        // is clockwise.
        using (var girada = SKBitmap.Decode(RotacionDeFoto.AplicarAFichero(foto, carpeta["girada.jpg"], 90)))
        {
            Assert.Equal((100, 200), (girada.Width, girada.Height));
            Assert.True(Lienzos.Parece(girada.GetPixel(50, 20), Rojo));
            Assert.True(Lienzos.Parece(girada.GetPixel(50, 180), Azul));
        }
        // 45° is not a quarter turn, so nothing is written and the source path comes back.
        Assert.Equal(foto, RotacionDeFoto.AplicarAFichero(foto, carpeta["mal.jpg"], 45));
        // A missing source comes back as its own path, even though that file does not exist.
        Assert.Equal(carpeta["no.jpg"], EspejoDeFoto.AplicarAFichero(carpeta["no.jpg"], carpeta["e.jpg"]));
    }

    [Fact]
    public void UnaFotoSeAbreDerechaSegunSuOrientacion()
    {
        using var carpeta = new Carpeta();
        var jpeg = File.ReadAllBytes(Partida(carpeta));
        // Un bloque EXIF con la orientación 6: la cámara estaba girada un cuarto a la derecha.
        byte[] exif = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0];
        // The EXIF block is spliced in right after the two-byte JPEG start-of-image marker, ahead
        // of the other segments.
        File.WriteAllBytes(carpeta["girada.jpg"], [.. jpeg[..2], .. exif, .. jpeg[2..]]);

        using var foto = Imagenes.Abrir(carpeta["girada.jpg"]);

        // Opening applies the orientation, giving the same 100x200 red-on-top result as the
        // explicit 90° rotation above.
        Assert.Equal((100, 200), (foto!.Width, foto.Height));
        Assert.True(Lienzos.Parece(foto.GetPixel(50, 20), Rojo));
        // A missing file and a file that is not an image both give null instead of throwing.
        Assert.Null(Imagenes.Abrir(carpeta["no.jpg"]));
        File.WriteAllText(carpeta["texto.jpg"], "no es una foto");
        Assert.Null(Imagenes.Abrir(carpeta["texto.jpg"]));
    }

    [Fact]
    public void LaFotoGrandeSeReducePorMitadesHastaLoQueHaceFalta()
    {
        using var carpeta = new Carpeta();
        var grande = Lienzos.Guardar(carpeta["grande.jpg"], 6000, 4000, Azul, c => c.Rect(Rojo, 0, 0, 3000, 4000));
        var pequena = Partida(carpeta, "pequena.jpg");

        // One halving gives 3000x2000. A second would give 1500x1000, still no smaller than the
        // box, so the check pins that reduction stops with margin above the requested size.
        var ruta = ReduccionDeFoto.AplicarAFichero(grande, carpeta["trabajo.jpg"], 1000, 1000);

        Assert.Equal(carpeta["trabajo.jpg"], ruta);
        using (var reducida = SKBitmap.Decode(ruta))
        {
            Assert.Equal((3000, 2000), (reducida.Width, reducida.Height));
            Assert.True(Lienzos.Parece(reducida.GetPixel(100, 1000), Rojo));
        }
        // With a 4000-wide box, even one halving (3000) falls short of the width, so the photo is
        // left alone.
        Assert.Equal(grande, ReduccionDeFoto.AplicarAFichero(grande, carpeta["t2.jpg"], 4000, 1000));
        // A 200x100 photo is not reduced even for a 10x10 box.
        Assert.Equal(pequena, ReduccionDeFoto.AplicarAFichero(pequena, carpeta["t3.jpg"], 10, 10));
        Assert.Equal(carpeta["no.jpg"], ReduccionDeFoto.AplicarAFichero(carpeta["no.jpg"], carpeta["t4.jpg"], 10, 10));
    }

    [Theory]
    [InlineData("icono")]
    [InlineData("marca")]
    [InlineData("ninguna")]
    public void ElQrSeLeeConSuTextoAunConLaInsignia(string insignia)
    {
        // A port, a path and a percent-escaped query, which must come back character for
        // character.
        const string texto = "http://cabina.local:8080/s/20240101_120000?e=Boda%20de%20Ana";
        using var logo = new SKBitmap(60, 30);
        logo.Erase(Rojo);
        // The three badge variants: a path-data icon, a PNG logo passed as bytes, and none.
        var conInsignia = insignia switch
        {
            "icono" => new InsigniaDeQr("M3,3H21V21H3Z"),
            "marca" => new InsigniaDeQr(null, logo.Encode(SKEncodedImageFormat.Png, 100).ToArray()),
            _ => new InsigniaDeQr(null),
        };

        var png = GeneradorDeQr.Png(texto, 6, conInsignia);

        using var qr = SKBitmap.Decode(png);
        Assert.Equal(qr.Width, qr.Height);
        // A width that is a multiple of 6 means every module is drawn as a whole 6-pixel block.
        Assert.Equal(0, qr.Width % 6);
        Assert.Equal(SKColors.White, qr.GetPixel(2, 2));   // el margen
        // Decoding must still succeed with a badge covering the middle of the code.
        Assert.Equal(texto, Lienzos.LeerQr(qr));
    }

    [Fact]
    public void SinTextoOConDemasiadoNoHayQr()
    {
        // Empty text and 5000 characters, beyond the largest QR capacity, both give null rather
        // than an image.
        Assert.Null(GeneradorDeQr.Png("", 8, new InsigniaDeQr(null)));
        Assert.Null(GeneradorDeQr.Png(new string('x', 5000), 8, new InsigniaDeQr(null)));
    }
}
