/*
 * Tests the backgrounds and frames catalog, which merges a factory folder with an operator folder.
 * Listing must return only images suited to the canvas. Imports go to the operator folder, with a
 * numbered name when the name is taken. Unsuitable files are refused with a reason and nothing is
 * written. Image sizes are read from JPEG and WebP headers.
 */
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

/// <summary>
/// Runs in the collection that serializes tests touching the static account state reset by
/// CarpetaTemporal.
/// </summary>
[Collection("Almacen")]
public class CatalogoDeFondosYMarcosTests
{
    [Fact]
    public void ElCatalogoListaLoQueEncajaConElLienzoEImportaLoDelOperador()
    {
        using var datos = new CarpetaTemporal();
        // Files hold only PNG headers. A 400x600 boda-4x6-1 is listed for a 1200x1800 canvas, and
        // a 200x600 tira-2x6-1 only for 600x1800. The 10x10 playa is listed for 1200x1800 with the
        // category and size given in catalog.json.
        datos.Fichero("fabrica/Fondos/boda-4x6-1.png", CarpetaTemporal.Png(400, 600));
        datos.Fichero("fabrica/Fondos/playa.png", CarpetaTemporal.Png(10, 10));
        datos.Fichero("fabrica/Fondos/tira-2x6-1.png", CarpetaTemporal.Png(200, 600));
        datos.Fichero("fabrica/Marcos/flores-4x6-1.png", CarpetaTemporal.Png(400, 600));
        datos.Fichero("fabrica/catalogo.json", """
            {"categorias": ["boda", "verano"], "fondos": [{"archivo": "playa.png", "categoria": "verano", "dimension": "4x6"}]}
            """u8.ToArray());
        var catalogo = new CatalogoDeFondosYMarcos(datos["fabrica"], datos["operador"]);

        // At 810x1200, the image is close to but not exactly 2:3, and it is still accepted for a
        // 1200x1800 canvas.
        var mio = datos.Fichero("mio.png", CarpetaTemporal.Png(810, 1200));
        Assert.Equal(datos["operador/Fondos/mio.png"], catalogo.Importar(mio, CatalogoDeFondosYMarcos.Fondo, 1200, 1800).Ruta);
        // Importing the same file again keeps the first copy and saves the new one as mio-2.png.
        Assert.Equal(datos["operador/Fondos/mio-2.png"], catalogo.Importar(mio, CatalogoDeFondosYMarcos.Fondo, 1200, 1800).Ruta);

        var fondos = catalogo.Listar(CatalogoDeFondosYMarcos.Fondo, 1200, 1800);
        // Factory images come first, then operator ones under the propios category, here mio-2
        // before mio.
        Assert.Equal(["boda-4x6-1.png:boda", "playa.png:verano", "mio-2.png:propios", "mio.png:propios"],
            fondos.Select(r => $"{Path.GetFileName(r.Ruta)}:{r.Categoria}"));
        Assert.Equal([false, false, true, true], fondos.Select(r => r.EsDelOperador));
        Assert.Equal(["tira-2x6-1.png"], catalogo.Listar(CatalogoDeFondosYMarcos.Fondo, 600, 1800).Select(r => Path.GetFileName(r.Ruta)));
        // Only the factory frame lists; images imported as backgrounds do not appear among frames.
        Assert.Single(catalogo.Listar(CatalogoDeFondosYMarcos.Marco, 1200, 1800));
        Assert.Equal(["boda", "verano"], catalogo.Categorias);
    }

    /// <summary>
    /// Every case is refused with its reason. Only the landscape PNG reports its width of 600
    /// against the portrait canvas; the others report 0. No operator folder is created in any case.
    /// </summary>
    [Theory]
    [InlineData("no-esta.png", null, MotivoDeRechazo.NoExiste, 0)]
    [InlineData("fondo.bmp", "png", MotivoDeRechazo.FormatoNoAdmitido, 0)]
    [InlineData("falso.png", "texto", MotivoDeRechazo.FormatoNoAdmitido, 0)]
    [InlineData("apaisado.png", "png", MotivoDeRechazo.ProporcionDistinta, 600)]
    public void UnaImagenQueNoValeSeRechazaConSuMotivo(string nombre, string? contenido, MotivoDeRechazo motivo, int ancho)
    {
        using var datos = new CarpetaTemporal();
        var ruta = contenido switch
        {
            null => datos[nombre],
            "png" => datos.Fichero(nombre, CarpetaTemporal.Png(600, 400)),
            _ => datos.Fichero(nombre, "no es una imagen"u8.ToArray()),
        };
        var resultado = new CatalogoDeFondosYMarcos(datos["fabrica"], datos["operador"]).Importar(ruta, CatalogoDeFondosYMarcos.Marco, 1200, 1800);
        Assert.Equal((false, motivo, ancho), (resultado.Correcto, resultado.Motivo, resultado.AnchoPx));
        Assert.False(Directory.Exists(datos["operador"]));
    }

    /// <summary>
    /// JPEG and WebP headers padded with 40 zero bytes. The expected sizes are what LeerTamano must
    /// read from them.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0, 0xFF, 0xC0, 0, 17, 8, 0x07, 0x08, 0x04, 0xB0, 3 }, 1200, 1800)]
    [InlineData(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 0, 0, 0, 0, (byte)'W', (byte)'E', (byte)'B', (byte)'P',
        (byte)'V', (byte)'P', (byte)'8', (byte)'X', 10, 0, 0, 0, 0, 0, 0, 0, 0xAF, 0x04, 0, 0x07, 0x07, 0 }, 1200, 1800)]
    public void ElTamanoSeLeeDeLaCabeceraDeJpegYWebp(byte[] cabecera, int ancho, int alto)
    {
        using var datos = new CarpetaTemporal();
        Assert.Equal((ancho, alto), CatalogoDeFondosYMarcos.LeerTamano(datos.Fichero("imagen", [.. cabecera, .. new byte[40]])));
    }
}
