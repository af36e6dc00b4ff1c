/*
 * Covers the template repository: templates stored per account, duplicated, exported to a zip and
 * imported back, read from a dslrBooth XML package, and rejected when a package breaks limits or
 * has no template. Images named by a layer are copied into the template's own folder, so after a
 * save or import the layer path starts with that folder. The current account comes from the static
 * RepositorioDeEventos.CuentaActual, shared with the event tests.
 */
using System.IO.Compression;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

[Collection("Almacen")]
public class RepositorioDePlantillasTests
{
    [Fact]
    public void UnaPlantillaSeGuardaPorCuentaSeDuplicaSeExportaSeImportaYSeBorra()
    {
        using var datos = new CarpetaTemporal();
        RepositorioDeEventos.CuentaActual = "ana";
        var repositorio = new RepositorioDePlantillas(datos.Ruta);
        var plantilla = repositorio.Crear("Tira");
        // A new template defaults to DosPorSeis at 600 by 1800 pixels.
        Assert.Equal((TamanoPapel.DosPorSeis, 600, 1800), (plantilla.TamanoPapel, plantilla.AnchoPx, plantilla.AltoPx));
        plantilla.Capas.Add(new CapaFoto { Indice = 1, Ancho = 500, Alto = 400 });
        plantilla.Capas.Add(new CapaImagen { Ruta = datos.Fichero("logo.png", CarpetaTemporal.Png(10, 10)) });
        repositorio.Guardar(plantilla);
        var copia = repositorio.Duplicar(plantilla, "Copia");

        Assert.Equal(["Copia", "Tira"], repositorio.Listar().Select(p => p.Nombre));
        // Listing is ordered by name, so index 1 is Tira. Its logo, first written outside the
        // repository, must now sit inside the template's folder.
        var logo = repositorio.Listar()[1].Capas.OfType<CapaImagen>().Single().Ruta;
        Assert.StartsWith(repositorio.CarpetaDe(plantilla), logo);
        RepositorioDeEventos.CuentaActual = "luis";
        Assert.Empty(repositorio.Listar());
        RepositorioDeEventos.CuentaActual = "ana";

        var zip = repositorio.Exportar(plantilla, datos["fuera/tira.zip"], [9]);
        using (var archivo = ZipFile.OpenRead(zip))
        {
            // The package must hold the template JSON, a dslrBooth XML, the logo and a preview
            // image, and nothing else.
            Assert.Equal(["dslrBooth.xml", "logo.png", "plantilla.json", "preview.png"], archivo.Entries.Select(e => e.FullName).Order());
        }
        // Importing under a new name issues a fresh id and copies the image into the new
        // template's folder byte for byte.
        var importada = repositorio.Importar(zip, "Importada");
        Assert.NotEqual(plantilla.Id, importada.Id);
        Assert.Equal(["Copia", "Importada", "Tira"], repositorio.Listar().Select(p => p.Nombre));
        var imagen = repositorio.Buscar(importada.Id)!.Capas.OfType<CapaImagen>().Single().Ruta;
        Assert.StartsWith(repositorio.CarpetaDe(importada), imagen);
        Assert.Equal(CarpetaTemporal.Png(10, 10), File.ReadAllBytes(imagen));

        var evento = new Evento { Id = "e", Nombre = "Boda", PlantillaActiva = copia.Id, Plantillas = [copia.Id] };
        // Removing the copy from the event deletes its folder and empties the event's list, yet
        // PlantillaActiva must still name a template that exists.
        repositorio.EliminarDelEvento(evento, copia);
        Assert.False(Directory.Exists(repositorio.CarpetaDe(copia)));
        Assert.Empty(evento.Plantillas);
        Assert.NotNull(repositorio.Buscar(evento.PlantillaActiva));
    }

    [Fact]
    public void UnaPlantillaDeDslrBoothSeImportaConSusHuecosEImagenes()
    {
        using var datos = new CarpetaTemporal();
        var zip = Zip(datos, ("dslrBooth.xml", """
            <dslrBooth><template name="Boda" width="1200" height="1800" background="#FFEEDD">
              <photo number="1" x="50" y="60" width="1100" height="800" />
              <photo number="2" x="50" y="900" width="1100" height="800" rotation="5" />
              <image file="marco.png" x="0" y="0" width="1200" height="1800" />
              <image file="../fuera.png" />
              <text value="Ana y Luis" font="Georgia" size="40" color="#333333" x="10" y="1700" width="1180" height="80" />
            </template></dslrBooth>
            """u8.ToArray()), ("marco.png", CarpetaTemporal.Png(1200, 1800)));

        var repositorio = new RepositorioDePlantillas(datos.Ruta);
        // ImportarConAvisos returns warnings instead of failing on a bad image entry.
        // "../fuera.png" points outside the package and gives the single warning, while marco.png
        // is copied.
        var (plantilla, avisos) = repositorio.ImportarConAvisos(zip);

        // A 1200 by 1800 canvas maps to CuatroPorSeis, and the background colour is kept as
        // written.
        Assert.Equal(("Boda", TamanoPapel.CuatroPorSeis, "#FFEEDD"), (plantilla.Nombre, plantilla.TamanoPapel, plantilla.ColorDeFondo));
        Assert.Equal([1, 2], plantilla.Capas.OfType<CapaFoto>().Select(f => f.Indice));
        Assert.Equal(5, plantilla.Capas.OfType<CapaFoto>().Last().RotacionGrados);
        Assert.Equal("Ana y Luis", plantilla.Capas.OfType<CapaTexto>().Single().Texto);
        Assert.True(File.Exists(plantilla.Capas.OfType<CapaImagen>().Single().Ruta));
        Assert.Contains("fuera.png", Assert.Single(avisos));
        Assert.Single(repositorio.Listar());
    }

    public static TheoryData<string> PaquetesQueNoSeAdmiten => ["demasiadas", "fuera", "lienzo", "vacio", "json-roto", "xml-roto"];

    [Theory]
    [MemberData(nameof(PaquetesQueNoSeAdmiten))]
    public void UnPaqueteQueRompeLosLimitesONoTraePlantillaSeRechaza(string caso)
    {
        using var datos = new CarpetaTemporal();
        var grande = JsonTorvoTec.Serializar(new Plantilla { Nombre = "Enorme", AnchoPx = 20000, AltoPx = 1800 });
        // The cases are one entry over MaximoDeEntradas, an entry path climbing out with "..", a
        // 20000-pixel-wide canvas, no template file, truncated JSON and truncated XML. Each must
        // throw InvalidDataException and leave no template behind.
        var zip = caso switch
        {
            "demasiadas" => Zip(datos, [.. Enumerable.Range(0, RepositorioDePlantillas.MaximoDeEntradas + 1).Select(i => ($"{i}.txt", new byte[0]))]),
            "fuera" => Zip(datos, ("../plantilla.json", [1])),
            "lienzo" => Zip(datos, ("plantilla.json", System.Text.Encoding.UTF8.GetBytes(grande))),
            "vacio" => Zip(datos, ("leeme.txt", [1])),
            "json-roto" => Zip(datos, ("plantilla.json", "{\"Nombre\": "u8.ToArray())),
            _ => Zip(datos, ("dslrBooth.xml", "<dslrBooth><template"u8.ToArray())),
        };
        var repositorio = new RepositorioDePlantillas(datos.Ruta);
        Assert.Throws<InvalidDataException>(() => repositorio.Importar(zip));
        Assert.Empty(repositorio.Listar());
    }

    /// <summary>
    /// Writes the given name and byte pairs as entries of a new zip with a random file name, so
    /// several packages in one test don't clash.
    /// </summary>
    private static string Zip(CarpetaTemporal datos, params (string Nombre, byte[] Contenido)[] entradas)
    {
        var ruta = datos[$"{Guid.NewGuid():N}.zip"];
        using var archivo = ZipFile.Open(ruta, ZipArchiveMode.Create);
        foreach (var (nombre, contenido) in entradas)
        {
            using var flujo = archivo.CreateEntry(nombre).Open();
            flujo.Write(contenido);
        }
        return ruta;
    }
}
