/*
 * Exercises copying of booth material into an export folder. Each material kind maps to a named
 * subfolder under the event's folder, only kinds enabled in the settings are copied, and a blank
 * destination turns the exporter off. The source file stays where it was after the copy.
 */
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

[Collection("Almacen")]
public class ExportadorEnTiempoRealTests
{
    /// <summary>
    /// Each row pairs a material kind with the subfolder it must land in; Videos is switched on in
    /// the settings so the Video row is exported as well.
    /// </summary>
    [Theory]
    [InlineData(TipoDeMaterial.Tira, "Prints")]
    [InlineData(TipoDeMaterial.ParaElCliente, "Originals")]
    [InlineData(TipoDeMaterial.Tratada, "Singles")]
    [InlineData(TipoDeMaterial.Animation, "GIF")]
    [InlineData(TipoDeMaterial.Video, "Videos")]
    public void CadaMaterialSeCopiaASuSubcarpetaDelEvento(TipoDeMaterial tipo, string subcarpeta)
    {
        using var datos = new CarpetaTemporal();
        var origen = datos.Fichero("20260601_180000_001_1.jpg", [1, 2]);
        var ajustes = new ExportacionEnTiempoReal { Habilitada = true, CarpetaDestino = datos["fuera"], Videos = true };
        new ExportadorEnTiempoReal(ajustes, "Boda").Exportar(origen, tipo);

        Assert.Equal([1, 2], File.ReadAllBytes(datos[$"fuera/Boda/{subcarpeta}/20260601_180000_001_1.jpg"]));
        Assert.True(File.Exists(origen));
        // The list from CrearSubcarpetas must include every subfolder name used by the export.
        Assert.Contains(subcarpeta, ExportadorEnTiempoReal.CrearSubcarpetas());
    }

    [Fact]
    public void SoloSeExportaLoQueSePideYSinCarpetaNoSeExportaNada()
    {
        using var datos = new CarpetaTemporal();
        var foto = datos.Fichero("foto.jpg", [1]);
        var ajustes = new ExportacionEnTiempoReal { Habilitada = true, CarpetaDestino = datos["fuera"], UnaSubcarpetaPorEvento = false, Originales = false };
        var exportador = new ExportadorEnTiempoReal(ajustes, "Boda");
        // Every enum value is tried, yet only the GIF and Prints copies are expected. With
        // UnaSubcarpetaPorEvento off, they sit directly under fuera with no event folder.
        foreach (var tipo in Enum.GetValues<TipoDeMaterial>()) exportador.Exportar(foto, tipo);
        Assert.Equal([datos["fuera/GIF/foto.jpg"], datos["fuera/Prints/foto.jpg"]],
            Directory.GetFiles(datos["fuera"], "*", SearchOption.AllDirectories).Order());

        // The exporter reads the same settings object, so a whitespace destination set afterwards
        // makes it inactive without building a new exporter.
        ajustes.CarpetaDestino = " ";
        Assert.False(exportador.Activo);
        // Comprobar gives null for a new folder path and a non-null result when the path runs
        // under an existing file.
        Assert.Null(ExportadorEnTiempoReal.Comprobar(datos["otra"]));
        Assert.NotNull(ExportadorEnTiempoReal.Comprobar(Path.Combine(foto, "dentro")));
    }
}
