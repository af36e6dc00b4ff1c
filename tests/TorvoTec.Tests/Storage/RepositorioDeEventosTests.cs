/*
 * Drives the event repository on a temporary folder: creating, renaming, duplicating and deleting
 * events, thumbnails, per-account visibility, folder naming, and removal of sessions and their
 * files. Each event lives in a folder named after it under the data root. Deletions are recorded
 * through EventosBorrados, so a later save of a deleted event is refused and reported, while a
 * folder moved back by hand brings the event back. Several tests set static members of
 * RepositorioDeEventos, so the class shares the serial collection.
 */
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

[Collection("Almacen")]
public class RepositorioDeEventosTests
{
    [Fact]
    public void UnEventoSeCreaRenombraDuplicaBorraYVuelveConSuMiniatura()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        var evento = repositorio.Crear("Boda Ana");
        // A null result from PonerMiniatura means the image was accepted; a non-null value is the
        // warning checked in the invalid-thumbnail test.
        Assert.Null(repositorio.PonerMiniatura(evento, datos.Fichero("foto.png", [1, 2, 3])));
        // Updating the record with a new name also moves the folder. The asserts below expect the
        // data folder to become "Boda Ana y Luis" and the description to take the place field
        // "Finca".
        repositorio.ActualizarFicha(evento, new FichaDelEvento("Boda", new DateOnly(2026, 6, 1), null, CategoriaDeEvento.Boda, "Finca"), "Boda Ana y Luis");

        var leido = Assert.Single(repositorio.Listar());
        Assert.Equal(("Boda Ana y Luis", "Finca"), (leido.Nombre, leido.Descripcion));
        Assert.Equal(datos["Boda Ana y Luis"], leido.CarpetaDeDatos);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(RepositorioDeEventos.RutaDeMiniatura(leido)!));

        // The duplicate gets its own id and its own thumbnail, read back through PorId.
        var copia = repositorio.Duplicar(leido, "Copia");
        Assert.NotEqual(leido.Id, copia.Id);
        Assert.NotNull(RepositorioDeEventos.RutaDeMiniatura(repositorio.PorId(copia.Id)!));

        // The event folder is copied aside before deletion so it can be moved back into place
        // later.
        var aparte = datos["_papelera"];
        CopiarCarpeta(leido.CarpetaDeDatos!, aparte);
        repositorio.Eliminar(leido);
        Assert.Equal([copia.Id], repositorio.Listar().Select(e => e.Id));
        // Deletion writes the event's last name into the deleted-events record in the data root.
        Assert.Equal("Boda Ana y Luis", new EventosBorrados(datos.Ruta).Consultar(leido.Id)?.Nombre);

        // Una cabina que aún lo tenía abierto no lo vuelve a crear.
        EventosBorrados.Borrado? avisado = null;
        repositorio.SeIntentoGuardarUnoBorrado += b => avisado = b;
        // Saving a deleted event raises SeIntentoGuardarUnoBorrado with its record and leaves its
        // folder uncreated.
        repositorio.Guardar(leido);
        Assert.Equal(leido.Id, avisado?.Id);
        Assert.False(Directory.Exists(leido.CarpetaDeDatos));

        // Vuelto de la papelera: se lista otra vez y deja de constar como borrado.
        Directory.Move(aparte, leido.CarpetaDeDatos!);
        Assert.Contains(repositorio.Listar(), e => e.Id == leido.Id);
        Assert.Null(new EventosBorrados(datos.Ruta).Consultar(leido.Id));
    }

    [Fact]
    public void UnEventoRenombradoEncuentraLosFicherosDeSusSesionesPorElIndice()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        // The accented letter and the ampersand must survive in the folder name, as the path
        // assert after the rename shows.
        var evento = repositorio.Crear("Boda Iñigo & Ana");
        var carpetas = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
        carpetas.Crear();
        const string id = "20260601_180000_001";
        File.WriteAllBytes(carpetas.RutaImpresion1x(id), [1]);
        File.WriteAllBytes(carpetas.RutaOriginalLibre(id, 1), [2]);
        // The index stores the absolute paths of files inside the folder the event has before the
        // rename.
        new RepositorioDeSesiones(carpetas.Raiz).Guardar(new Sesion
        {
            Id = id, IdEvento = evento.Id, RutaImpresion1x = carpetas.RutaImpresion1x(id), Originales = [carpetas.RutaOriginalLibre(id, 1)],
        });

        // After the rename the stored paths still name the old folder, yet the listed session must
        // open its files in the new one.
        repositorio.Renombrar(evento, "Boda de Iñigo & Ana");

        Assert.Equal(datos["Boda de Iñigo & Ana"], evento.CarpetaDeDatos);
        var sesion = Assert.Single(new RepositorioDeSesiones(evento.CarpetaDeDatos!).Listar());
        Assert.Equal([1], File.ReadAllBytes(sesion.RutaImpresion1x!));
        Assert.Equal([2], File.ReadAllBytes(Assert.Single(sesion.Originales)));
    }

    [Fact]
    public void CadaCuentaVeSusEventosYLosSinDuenoPasanASerSuyos()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        var sinDueno = repositorio.Crear("Sin dueño");
        // CuentaActual is static, so it applies to every repository instance; the event created
        // before it was set has no owner.
        RepositorioDeEventos.CuentaActual = "ana";
        var deAna = repositorio.Crear("De Ana");
        Assert.Equal(2, repositorio.Listar().Count);
        // Listing under "ana" claims the ownerless event, so PorId then reports her as its
        // account.
        Assert.Equal("ana", repositorio.PorId(sinDueno.Id)!.Cuenta);

        RepositorioDeEventos.CuentaActual = "luis";
        // "luis" sees neither event, because both now belong to "ana".
        Assert.Empty(repositorio.Listar());
        RepositorioDeEventos.CuentaActual = null;
        // With no current account and ExigeCuenta set, listing events and listing templates both
        // return nothing.
        RepositorioDeEventos.ExigeCuenta = true;
        Assert.Empty(repositorio.Listar());
        Assert.Empty(new RepositorioDePlantillas(datos.Ruta).Listar());
        Assert.Equal("De Ana", deAna.Nombre);
    }

    [Fact]
    public void AlLeerSeAplicaACadaEventoYLasCarpetasDeLaAppNoSonEventos()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        // The leading underscore is dropped from the folder name, as the Fiesta path shows. The
        // template folder created under the same root must not be listed as an event.
        repositorio.Crear("_Fiesta");
        new RepositorioDePlantillas(datos.Ruta).Crear("Tira");
        // AlLeer is a static hook run on each event as it is read, so the listed event carries the
        // description it sets.
        RepositorioDeEventos.AlLeer = e => e.Descripcion = "leído";

        var evento = Assert.Single(repositorio.Listar());
        Assert.Equal("leído", evento.Descripcion);
        Assert.Equal(datos["Fiesta"], evento.CarpetaDeDatos);
    }

    /// <summary>
    /// Characters Windows rejects are removed, outer spaces and trailing dots are trimmed, and a
    /// name left empty becomes "evento". For example, "Boda: Ana/Luis?" loses ':', '/' and '?' to
    /// give "Boda AnaLuis".
    /// </summary>
    [Theory]
    [InlineData("Boda: Ana/Luis?", "Boda AnaLuis")]
    [InlineData("  fin. ", "fin")]
    [InlineData("?*|", "evento")]
    public void ElNombreDeCarpetaQuitaLoQueWindowsNoAdmite(string nombre, string esperado) =>
        Assert.Equal(esperado, RepositorioDeEventos.NombreDeCarpetaSeguro(nombre));

    [Fact]
    public void DosEventosConElMismoNombreNoCompartenCarpeta()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        var uno = repositorio.Crear("Cena");
        // A second event with a taken name gets " (2)" added to its folder and a different id, and
        // both are listed.
        var otro = repositorio.Crear("Cena");
        Assert.Equal(datos["Cena (2)"], otro.CarpetaDeDatos);
        Assert.Equal(2, repositorio.Listar().Count);
        Assert.NotEqual(uno.Id, otro.Id);
    }

    [Fact]
    public void UnaMiniaturaQueNoValeSeAvisaYNoSePone()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        var evento = repositorio.Crear("Boda");
        // A .txt file yields a warning and no thumbnail; a missing file throws
        // FileNotFoundException instead of giving a warning.
        Assert.NotNull(repositorio.PonerMiniatura(evento, datos.Fichero("notas.txt", [1])));
        Assert.Null(RepositorioDeEventos.RutaDeMiniatura(evento));
        repositorio.PonerMiniatura(evento, datos.Fichero("a.png", [1]));
        // QuitarMiniatura must persist, since the event reloaded through PorId has no thumbnail
        // path.
        repositorio.QuitarMiniatura(evento);
        Assert.Null(RepositorioDeEventos.RutaDeMiniatura(repositorio.PorId(evento.Id)!));
        Assert.Throws<FileNotFoundException>(() => repositorio.PonerMiniatura(evento, datos["no-esta.png"]));
    }

    [Fact]
    public void BorrarSesionesYVaciarFotosQuitanElIndiceYElMaterial()
    {
        using var datos = new CarpetaTemporal();
        var repositorio = new RepositorioDeEventos(datos.Ruta);
        var evento = repositorio.Crear("Boda");
        var carpetas = new EstructuraDeCarpetas(evento.CarpetaDeDatos!);
        carpetas.Crear();
        var sesiones = new RepositorioDeSesiones(carpetas.Raiz);
        foreach (var id in new[] { "20260601_180000_001", "20260601_181000_002" })
        {
            sesiones.Guardar(new Sesion { Id = id, IdEvento = evento.Id });
            File.WriteAllBytes(carpetas.RutaImpresion1x(id), [1]);
            File.WriteAllBytes(carpetas.RutaOriginalLibre(id, 1), [1]);
        }

        // BorrarSesiones returns how many ids it removed. The unknown "otra" gives 0, and a real
        // id gives 1 and deletes that session's print file while the other session keeps its own.
        Assert.Equal(0, RepositorioDeEventos.BorrarSesiones(evento, ["otra"]));
        Assert.Equal(1, RepositorioDeEventos.BorrarSesiones(evento, ["20260601_180000_001"]));
        Assert.Equal(["20260601_181000_002"], sesiones.Listar().Select(s => s.Id));
        Assert.False(File.Exists(carpetas.RutaImpresion1x("20260601_180000_001")));
        Assert.True(File.Exists(carpetas.RutaImpresion1x("20260601_181000_002")));

        // VaciarFotos empties the session index and deletes the Originals folder, but the event
        // itself stays listed.
        repositorio.VaciarFotos(evento);
        Assert.Equal(0, sesiones.Contar());
        Assert.False(Directory.Exists(carpetas.Originals));
        Assert.Single(repositorio.Listar());
    }

    /// <summary>
    /// Copies every file under origen to the same relative path under destino, creating subfolders
    /// as needed; File.Copy throws if a target already exists.
    /// </summary>
    private static void CopiarCarpeta(string origen, string destino)
    {
        foreach (var fichero in Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories))
        {
            var nuevo = Path.Combine(destino, Path.GetRelativePath(origen, fichero));
            Directory.CreateDirectory(Path.GetDirectoryName(nuevo)!);
            File.Copy(fichero, nuevo);
        }
    }
}
