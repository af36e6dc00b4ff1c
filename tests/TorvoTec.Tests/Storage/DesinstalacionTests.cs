/*
 * Tests uninstallation: summarising, exporting and deleting the user's data while leaving the
 * installed program and unrelated files in place. Preparar builds a data root holding settings,
 * logs, the program folder and an updater. Beside it sits an events folder holding an event,
 * templates, a deleted-events list and an operator's personal folder.
 */
using System.IO.Compression;
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

/// <summary>
/// Shares the serialized collection because CarpetaTemporal resets static account state.
/// </summary>
[Collection("Almacen")]
public class DesinstalacionTests
{
    /// <summary>
    /// La raíz de datos con el programa instalado dentro, y los eventos en una carpeta elegida por el
    /// operador donde también hay cosas suyas.
    /// </summary>
    private static (Desinstalacion, string Eventos) Preparar(CarpetaTemporal datos)
    {
        // Sizes make the totals checkable: data is 10+20 in the root plus 30+40+50+60 in the
        // events folder, 210 bytes, while the program folder holds 1000.
        datos.Fichero("raiz/ajustes.json", new byte[10]);
        datos.Fichero("raiz/Registros/app.log", new byte[20]);
        datos.Fichero("raiz/current/TorvoTec.App.exe", new byte[1000]);
        datos.Fichero("raiz/Update.exe", new byte[500]);
        datos.Fichero("fotos/Boda/evento.json", new byte[30]);
        datos.Fichero("fotos/Boda/Prints/a.jpg", new byte[40]);
        datos.Fichero("fotos/_plantillas/p1/plantilla.json", new byte[50]);
        datos.Fichero("fotos/eventos-borrados.json", new byte[60]);
        datos.Fichero("fotos/Personal/notas.txt", new byte[700]);
        // Passes the data root, the program folder, a preferences path that is never created, and
        // the test's base folder.
        var desinstalacion = new Desinstalacion(datos["raiz"], datos["raiz/current"], datos["raiz/preferencias.json"], datos.Ruta);
        return (desinstalacion, datos["fotos"]);
    }

    [Fact]
    public async Task CuentaCopiaYBorraLosDatosSinTocarElProgramaNiLoAjenoDeLaCarpetaDeEventos()
    {
        using var datos = new CarpetaTemporal();
        var (desinstalacion, eventos) = Preparar(datos);

        var resumen = desinstalacion.Resumir(eventos);
        // Update.exe (500) and the personal folder (700) count in neither total, and one event
        // folder is found.
        Assert.Equal((1000L, 210L, 1, true), (resumen.BytesDelPrograma, resumen.BytesDeDatos, resumen.Eventos, resumen.HayDatos));
        // True here with an updater beside the program. The second test, which has neither,
        // expects false.
        Assert.True(desinstalacion.HayDesinstaladorNativo);

        var copia = datos["copia.zip"];
        // A null result means success. Events go under Eventos and root data under TorvoTec; the
        // program folder, the updater and the personal folder stay out.
        Assert.Null(await desinstalacion.ExportarAsync(copia));
        using (var zip = ZipFile.OpenRead(copia))
        {
            Assert.Equal(
                ["Eventos/Boda/Prints/a.jpg", "Eventos/Boda/evento.json", "Eventos/_plantillas/p1/plantilla.json", "Eventos/eventos-borrados.json",
                 "TorvoTec/Registros/app.log", "TorvoTec/ajustes.json"],
                zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        }

        // Deleting leaves only Personal in the events folder, and only the updater and the program
        // folder in the root.
        Assert.Null(await desinstalacion.BorrarDatosAsync());
        Assert.Equal(["Personal"], Directory.EnumerateFileSystemEntries(eventos).Select(Path.GetFileName));
        Assert.Equal(["Update.exe", "current"], Directory.EnumerateFileSystemEntries(datos["raiz"]).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.False(desinstalacion.Resumir(eventos).HayDatos);
    }

    [Fact]
    public void LosEventosDentroDeLaRaizCuentanUnaSolaVez()
    {
        using var datos = new CarpetaTemporal();
        // With the events folder inside the data root, its 30 bytes count once: 30 plus the 10 of
        // the settings file gives 40.
        datos.Fichero("raiz/Eventos/Boda/evento.json", new byte[30]);
        datos.Fichero("raiz/ajustes.json", new byte[10]);
        var desinstalacion = new Desinstalacion(datos["raiz"], datos["programa"], datos["raiz/preferencias.json"], datos.Ruta);

        var resumen = desinstalacion.Resumir(datos["raiz/Eventos"]);

        Assert.Equal((40L, 1, false), (resumen.BytesDeDatos, resumen.Eventos, desinstalacion.HayDesinstaladorNativo));
    }
}
