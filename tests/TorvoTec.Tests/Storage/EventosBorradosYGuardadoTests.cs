/*
 * Checks two storage helpers against a temporary folder. The first is the record of deleted events
 * kept in eventos-borrados.json. The second is the write routine that keeps the previous content
 * in a .backup file and reads it back when the current file cannot be parsed or is gone.
 */
using System.Text.Json;
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

/// <summary>
/// Sharing the xUnit collection makes these tests run one at a time with the other storage tests.
/// </summary>
[Collection("Almacen")]
public class EventosBorradosYGuardadoTests
{
    [Fact]
    public void LosEventosBorradosSeApuntanSeOlvidanYCaducanALosNoventaDias()
    {
        using var datos = new CarpetaTemporal();
        var viejo = new EventosBorrados.Borrado { Id = "viejo", Nombre = "Viejo", Cuando = DateTimeOffset.Now.AddDays(-91) };
        // The file is seeded with an entry dated 91 days back, and the final assert expects it to
        // be gone.
        File.WriteAllText(datos["eventos-borrados.json"], JsonSerializer.Serialize(new[] { viejo }));
        var borrados = new EventosBorrados(datos.Ruta);
        borrados.Anotar("a", "Boda");
        borrados.Anotar("b", "Cena");
        // Noting "a" again replaces its name instead of adding a second entry, so the ids stay
        // ["a"] and the name becomes "Boda de Ana".
        borrados.Anotar("a", "Boda de Ana");
        borrados.Olvidar("b");

        // A fresh instance reads the file again, which proves that Anotar and Olvidar persist to
        // disk.
        Assert.Equal(["a"], new EventosBorrados(datos.Ruta).Ids());
        Assert.Equal("Boda de Ana", borrados.Consultar("a")?.Nombre);
        Assert.Equal(Environment.MachineName, borrados.Consultar("a")?.Equipo);
        Assert.Null(borrados.Consultar("viejo"));
    }

    [Fact]
    public void ElGuardadoSeguroDejaLaVersionAnteriorYLaLeeSiLaNuevaEstaDanada()
    {
        using var datos = new CarpetaTemporal();
        var ruta = datos["datos.json"];
        int[]? Leer() => GuardadoSeguro.LeerConvertido(ruta, t => JsonSerializer.Deserialize<int[]>(t));
        Assert.Null(Leer());
        GuardadoSeguro.Escribir(ruta, "[1]");
        GuardadoSeguro.Escribir(ruta, "[2]");
        Assert.Equal([2], Leer()!);
        Assert.Equal("[1]", File.ReadAllText(ruta + ".backup"));

        // A truncated array makes the main file unreadable, so the read must fall back to [1] from
        // the backup. It must do the same once the main file is deleted, and no .tmp file may be
        // left.
        File.WriteAllText(ruta, "[2, ");
        Assert.Equal([1], Leer()!);
        File.Delete(ruta);
        Assert.Equal([1], Leer()!);
        Assert.False(File.Exists(ruta + ".tmp"));
    }
}
