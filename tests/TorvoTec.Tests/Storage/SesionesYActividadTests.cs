/*
 * Tests the per-event session index and the activity log. Sessions are saved to an index file read
 * line by line, sheet counts are added later, and the next session number is one past the highest
 * stored. The activity log keeps sessions of deleted events and is filtered by account.
 */
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

[Collection("Almacen")]
public class SesionesYActividadTests
{
    [Fact]
    public void LasSesionesDeUnEventoSeGuardanYSeListanConSusHojas()
    {
        using var datos = new CarpetaTemporal();
        var sesiones = new RepositorioDeSesiones(datos["Boda"]);
        // The session name is the date, the time and the number padded to three digits, so
        // 18:30:12 with 7 gives 20260601_183012_007.
        var primera = EstructuraDeCarpetas.NombreDeSesion(new DateTimeOffset(2026, 6, 1, 18, 30, 12, TimeSpan.Zero), 7);
        Assert.Equal("20260601_183012_007", primera);
        sesiones.Guardar(new Sesion { Id = "20260601_190000_008", IdEvento = "e", Inicio = DateTimeOffset.Now, HojasImpresas = 1 });
        sesiones.Guardar(new Sesion { Id = primera, IdEvento = "e", Inicio = DateTimeOffset.Now.AddHours(-1), Modo = ModoCaptura.Gif });
        // The two calls add 2 and then 1 to a session saved with no sheets, giving 3; the unknown
        // id is ignored without error.
        sesiones.SumarHojas(primera, 2);
        sesiones.SumarHojas(primera);
        sesiones.SumarHojas("no-existe");

        var leidas = new RepositorioDeSesiones(datos["Boda"]).Listar();
        Assert.Equal([primera, "20260601_190000_008"], leidas.Select(s => s.Id));
        Assert.Equal((ModoCaptura.Gif, 3), (leidas[0].Modo, leidas[0].HojasImpresas));
        Assert.Equal(2, sesiones.Contar());
        // The total adds both sessions' sheets: 3 plus 1.
        Assert.Equal(4, sesiones.HojasImpresas());
        // The highest stored number is 8, so the next is 9.
        Assert.Equal(9, sesiones.SiguienteNumero());
    }

    [Fact]
    public void UnaLineaDanadaDelIndiceNoTumbaElResto()
    {
        using var datos = new CarpetaTemporal();
        var sesiones = new RepositorioDeSesiones(datos.Ruta);
        sesiones.Guardar(new Sesion { Id = "a", IdEvento = "e" });
        // A half-written JSON line is appended to the index; listing skips it and still returns
        // "a".
        File.AppendAllText(datos[RepositorioDeSesiones.Fichero], "{\"Id\": \"b\", \"IdEv" + Environment.NewLine);
        Assert.Equal(["a"], sesiones.Listar().Select(s => s.Id));
        Assert.Equal(1, sesiones.SiguienteNumero());
    }

    [Fact]
    public void ElRegistroGuardaLaActividadDeCadaEventoAunqueSeBorre()
    {
        using var datos = new CarpetaTemporal();
        RepositorioDeEventos.CuentaActual = "ana";
        var eventos = new RepositorioDeEventos(datos.Ruta);
        var boda = eventos.Crear("Boda");
        var cena = eventos.Crear("Cena");
        var registro = new RegistroDeActividad(datos.Ruta);
        // Sessions saved through a repository given the log and the event name are also recorded
        // in the log.
        var deLaBoda = new RepositorioDeSesiones(boda.CarpetaDeDatos!, registro, boda.Nombre);
        deLaBoda.Guardar(new Sesion { Id = "s1", IdEvento = boda.Id, HojasImpresas = 1 });
        deLaBoda.SumarHojas("s1", 2);
        new RepositorioDeSesiones(cena.CarpetaDeDatos!, registro, cena.Nombre).Guardar(new Sesion { Id = "s2", IdEvento = cena.Id });
        // Una sesión que sólo está en el disco (sin registro) también cuenta.
        new RepositorioDeSesiones(cena.CarpetaDeDatos!).Guardar(new Sesion { Id = "s3", IdEvento = cena.Id });
        // Deleting the Boda event leaves its logged session, with its 3 sheets, in the history.
        eventos.Eliminar(boda);

        var historial = HistorialDeActividad.PorEvento(registro, eventos.Listar(), "ana");
        // The existing Cena comes before the deleted Boda. Its sessions include s3, although s3
        // was saved without the log.
        Assert.Equal(["Cena", "Boda"], historial.Select(h => h.Evento.Nombre));
        Assert.Equal(["s2", "s3"], historial[0].Sesiones.Select(s => s.Id));
        Assert.Equal(3, Assert.Single(historial[1].Sesiones).HojasImpresas);
        Assert.Equal(["s2", "s3"], HistorialDeActividad.DelEvento(registro, cena, "ana").Select(s => s.Id));
        // Every log entry was written under "ana", so "luis" gets none.
        Assert.Empty(registro.Sesiones("luis"));
    }
}
