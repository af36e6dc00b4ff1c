/*
 * Tests of the local network server, run on the loopback interface with real HTTP requests. Each
 * test starts a fresh setup through Montaje, creates sessions in it, asks the server for a link
 * (session, gallery, mural, remote control or test page), and takes the token from after "?k=" or
 * "#k=" to call the routes derived from that link. The key tests also build TokensDeRedLocal over
 * a new AlmacenDeClaveLocal on the setup's key file path. That store starts with no key in memory
 * and must read the file, so it checks what survives a restart. Every setup is disposed through
 * await using.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using TorvoTec.RedLocal;

namespace TorvoTec.Tests.RedLocal;

/// <summary>Lo que hace la red local, con el servidor en el bucle local y peticiones HTTP de verdad.</summary>
public class ServidorDeRedLocalTests
{
    /// <summary>
    /// Session ids used across the tests; the gallery test expects Id2 to be listed before Id1, as
    /// the newer of the two.
    /// </summary>
    private const string Id1 = "20261023_120000_001";
    private const string Id2 = "20261023_120500_002";

    [Fact]
    public async Task El_invitado_abre_su_sesion_por_el_enlace_y_descarga_la_foto_y_el_clip()
    {
        await using var m = await Montaje.ArrancarAsync();
        // Id1 gets both a photo and an .mp4 clip, so every photo and video route has something to
        // serve.
        var (foto, clip) = m.Sesion(Id1, Id1 + ".mp4");

        var enlace = m.Servidor.EnlaceDeSesion(Montaje.Evento, Id1)!;
        Assert.StartsWith($"http://127.0.0.1:{m.Puerto}/p/boda/{Id1}?k=", enlace);

        var pagina = await m.Http.GetStringAsync(enlace);
        // IndexOf finds where "?k=" starts and +3 skips those three characters, so "...?k=abc"
        // yields "abc"; the rest of the link is the token.
        var k = enlace[(enlace.IndexOf("?k=") + 3)..];
        // The session page must reuse the same token in its download and video links, so one link
        // opens everything in the session.
        Assert.Contains($"/p/boda/{Id1}/descarga?k={k}", pagina);
        Assert.Contains($"/p/boda/{Id1}/video?k={k}", pagina);

        var raiz = $"http://127.0.0.1:{m.Puerto}/p/boda/{Id1}";
        Assert.Equal(foto, await m.Http.GetByteArrayAsync($"{raiz}/imagen?k={k}"));

        using var descarga = await m.Http.GetAsync($"{raiz}/descarga?k={k}");
        // Trim removes the quotes the Content-Disposition filename may carry.
        Assert.Equal($"torvotec-{Id1}.jpg", descarga.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        Assert.Equal(foto, await descarga.Content.ReadAsByteArrayAsync());

        using var peticion = new HttpRequestMessage(HttpMethod.Get, $"{raiz}/video?k={k}");
        // HTTP ranges include both ends, so 10-19 asks for ten bytes.
        peticion.Headers.Range = new RangeHeaderValue(10, 19);
        using var trozo = await m.Http.SendAsync(peticion);
        Assert.Equal(HttpStatusCode.PartialContent, trozo.StatusCode);
        // The total of 100 in Content-Range is the size of the clip that Montaje created.
        Assert.Equal("bytes 10-19/100", trozo.Content.Headers.ContentRange?.ToString());
        // C# ranges exclude the end, so [10..20] is the same ten bytes the server sent for 10-19.
        Assert.Equal(clip![10..20], await trozo.Content.ReadAsByteArrayAsync());

        using var clipEntero = await m.Http.GetAsync($"{raiz}/descarga-video?k={k}");
        Assert.Equal("video/mp4", clipEntero.Content.Headers.ContentType?.MediaType);
        Assert.Equal(clip, await clipEntero.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Una_clave_ajena_o_caducada_no_abre_la_sesion()
    {
        await using var m = await Montaje.ArrancarAsync();
        m.Sesion(Id1);
        m.Sesion(Id2);
        var raiz = $"http://127.0.0.1:{m.Puerto}/p/boda/{Id1}";

        // Both tokens are properly signed: one names Id2 instead of Id1, and the other was issued
        // by a clock eight days back. The test relies on tokens lasting less than eight days.
        var deOtraSesion = new TokensDeRedLocal(m.Almacen).Crear(AmbitoDeAcceso.Sesion, Montaje.Evento, Id2);
        var caducada = new TokensDeRedLocal(m.Almacen, () => DateTimeOffset.UtcNow.AddDays(-8))
            .Crear(AmbitoDeAcceso.Sesion, Montaje.Evento, Id1);

        // A token for another session, an expired one, an empty one and a malformed one all get
        // NotFound, the same answer as a session that does not exist.
        foreach (var k in new[] { deOtraSesion, caducada, "", "no-vale" })
        {
            using var respuesta = await m.Http.GetAsync($"{raiz}/imagen?k={k}");
            Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
        }
    }

    [Fact]
    public async Task La_galeria_del_evento_lista_lo_mas_nuevo_primero_con_sus_miniaturas()
    {
        await using var m = await Montaje.ArrancarAsync();
        var (foto1, _) = m.Sesion(Id1);
        m.Sesion(Id2);
        var miniatura = new byte[] { 1, 2, 3 };
        // Only Id2 gets a thumbnail file, so Id1 shows how the gallery serves a session that has
        // none.
        Directory.CreateDirectory(Path.GetDirectoryName(m.Carpetas.RutaMiniatura(Id2))!);
        File.WriteAllBytes(m.Carpetas.RutaMiniatura(Id2), miniatura);

        var enlace = m.Servidor.EnlaceDeGaleria(Montaje.Evento)!;
        var k = enlace[(enlace.IndexOf("?k=") + 3)..];
        var pagina = await m.Http.GetStringAsync(enlace);
        Assert.True(pagina.IndexOf($"/miniatura/{Id2}") < pagina.IndexOf($"/miniatura/{Id1}"));

        var raiz = $"http://127.0.0.1:{m.Puerto}/g/boda";
        Assert.Equal(miniatura, await m.Http.GetByteArrayAsync($"{raiz}/miniatura/{Id2}?k={k}"));
        // With no thumbnail on disk, the thumbnail route for Id1 returns the full photo.
        Assert.Equal(foto1, await m.Http.GetByteArrayAsync($"{raiz}/miniatura/{Id1}?k={k}"));
        Assert.Equal(foto1, await m.Http.GetByteArrayAsync($"{raiz}/descarga/{Id1}?k={k}"));

        // Con la galería del evento apagada no hay enlace, y el que hubiera ya no abre.
        m.EventoEnRed = m.EventoEnRed with { GaleriaActiva = false };
        // Turning the gallery off stops new links from being issued, and the link issued earlier
        // also answers 404. So the server checks the event state on each request, not only when it
        // issues a link.
        Assert.Null(m.Servidor.EnlaceDeGaleria(Montaje.Evento));
        Assert.Equal(HttpStatusCode.NotFound, (await m.Http.GetAsync(enlace)).StatusCode);
    }

    [Fact]
    public async Task El_mural_sirve_su_pagina_su_script_y_la_lista_de_fotos()
    {
        await using var m = await Montaje.ArrancarAsync();
        var (foto, _) = m.Sesion(Id1);

        var enlace = m.Servidor.EnlaceDelMural(Montaje.Evento)!;
        Assert.StartsWith($"http://127.0.0.1:{m.Puerto}/g/boda/mural?k=", enlace);
        // The mural page points at its script route, and the script asks for "/lista"; the page
        // and the photo list are reached separately.
        Assert.Contains(PaginasDeRedLocal.RutaDelScriptDelMural, await m.Http.GetStringAsync(enlace));
        Assert.Contains("/lista", await m.Http.GetStringAsync($"http://127.0.0.1:{m.Puerto}/recursos/mural.js"));

        var k = enlace[(enlace.IndexOf("?k=") + 3)..];
        using var lista = await m.Http.GetAsync($"http://127.0.0.1:{m.Puerto}/g/boda/mural/lista?k={k}");
        // The list is sent with Cache-Control no-store.
        Assert.Equal("no-store", lista.Headers.CacheControl?.ToString());
        var elementos = JsonDocument.Parse(await lista.Content.ReadAsStringAsync()).RootElement;
        var elemento = Assert.Single(elementos.EnumerateArray());
        Assert.Equal(Id1, elemento.GetProperty("sesion").GetString());
        // Each list entry carries a path relative to the server, so the base address is added
        // before fetching the photo.
        Assert.Equal(foto, await m.Http.GetByteArrayAsync($"http://127.0.0.1:{m.Puerto}{elemento.GetProperty("url").GetString()}"));
    }

    [Fact]
    public async Task El_mando_del_movil_ve_el_estado_y_manda_ordenes_a_la_cabina()
    {
        await using var m = await Montaje.ArrancarAsync();
        var cabina = new CabinaDePrueba();
        m.Puente.Conectar(cabina);

        var enlace = m.Servidor.EnlaceDelMando(Montaje.Evento)!;
        // The token travels in the fragment ("#k="), which browsers do not send to the server. The
        // script has to send it in the X-Clave-Cabina header instead, which is why mando.js is
        // checked for that name.
        Assert.StartsWith($"http://127.0.0.1:{m.Puerto}/r/boda#k=", enlace);
        var k = enlace[(enlace.IndexOf("#k=") + 3)..];
        Assert.Contains(PaginasDeRedLocal.RutaDelScript, await m.Http.GetStringAsync(enlace));
        Assert.Contains("X-Clave-Cabina", await m.Http.GetStringAsync($"http://127.0.0.1:{m.Puerto}/recursos/mando.js"));

        var raiz = $"http://127.0.0.1:{m.Puerto}/r/boda";
        // When clave is null the helper adds no header, giving a request with no key.
        HttpRequestMessage Peticion(HttpMethod metodo, string ruta, string? clave)
        {
            var p = new HttpRequestMessage(metodo, raiz + ruta);
            if (clave is not null) p.Headers.Add("X-Clave-Cabina", clave);
            return p;
        }

        var estado = JsonDocument.Parse(await (await m.Http.SendAsync(Peticion(HttpMethod.Get, "/estado", k)))
            .Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Inicio", estado.GetProperty("etapa").GetString());
        Assert.True(estado.GetProperty("puedeEmpezar").GetBoolean());

        // An accepted order answers NoContent and reaches the connected cabin.
        Assert.Equal(HttpStatusCode.NoContent, (await m.Http.SendAsync(Peticion(HttpMethod.Post, "/orden/EmpezarFoto", k))).StatusCode);
        Assert.Equal([OrdenRemota.EmpezarFoto], cabina.Recibidas);

        // Un modo que la cabina no ofrece, una orden sin clave y una que no existe.
        Assert.Equal(HttpStatusCode.Conflict, (await m.Http.SendAsync(Peticion(HttpMethod.Post, "/orden/EmpezarVideo", k))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await m.Http.SendAsync(Peticion(HttpMethod.Post, "/orden/EmpezarFoto", null))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await m.Http.SendAsync(Peticion(HttpMethod.Post, "/orden/Apagar", k))).StatusCode);
        Assert.Single(cabina.Recibidas);

        // Sin la cabina conectada, el puente la da por inactiva.
        m.Puente.Desconectar(cabina);
        var inactiva = JsonDocument.Parse(await (await m.Http.SendAsync(Peticion(HttpMethod.Get, "/estado", k)))
            .Content.ReadAsStringAsync()).RootElement;
        // With no cabin connected the state is still served, with the stage reported as
        // "Inactiva".
        Assert.Equal("Inactiva", inactiva.GetProperty("etapa").GetString());
    }

    [Fact]
    public async Task La_prueba_abierta_desde_otro_dispositivo_se_anota()
    {
        // El "otro dispositivo" es otra dirección de este equipo que el servidor no tiene por suya.
        var otra = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(u => u.Address))
            .FirstOrDefault(d => !IPAddress.IsLoopback(d) && !d.IsIPv6LinkLocal && DireccionesDeRedLocal.EsClientePermitido(d));
        // Without such an address only the static rule is checked: a client differs from the
        // server's own address only when the two addresses are not equal.
        if (otra is null)
        {
            // Sin otra dirección en este equipo no hay con qué hacer de otro dispositivo: queda la regla.
            Assert.True(ServidorDeRedLocal.EsOtroDispositivo(IPAddress.Parse("192.168.7.20"), [IPAddress.Parse("192.168.7.10")]));
            Assert.False(ServidorDeRedLocal.EsOtroDispositivo(IPAddress.Parse("192.168.7.10"), [IPAddress.Parse("192.168.7.10")]));
            return;
        }

        // The server is given only the loopback addresses, so the chosen address is not one of its
        // own.
        await using var m = await Montaje.ArrancarAsync([IPAddress.Loopback, IPAddress.IPv6Loopback]);
        var recibidas = 0;
        m.Servidor.PruebaRecibida += (_, _) => recibidas++;

        var enlace = m.Servidor.EnlaceDePrueba()!;
        await m.Http.GetStringAsync(enlace);
        // A request from loopback counts as this machine, so no external test is recorded.
        Assert.Null(m.Servidor.UltimaPruebaExterna);

        // The socket is bound to the family of the chosen address, so the target must be the
        // loopback of that same family. An IPv6 literal needs brackets inside a URL.
        var bucle = otra.AddressFamily == AddressFamily.InterNetworkV6 ? "[::1]" : "127.0.0.1";
        using var desdeOtra = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (contexto, ct) =>
            {
                var socket = new Socket(otra.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Binding to the chosen address with port 0 makes it the source of the connection,
                // which is what the server sees as the client.
                socket.Bind(new IPEndPoint(otra, 0));
                await socket.ConnectAsync(contexto.DnsEndPoint, ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
        });
        var respuesta = await desdeOtra.GetAsync(enlace.Replace("127.0.0.1", bucle));
        Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
        Assert.Equal(otra, m.Servidor.UltimaPruebaExterna?.Cliente);
        // The event fires exactly once, for the external request only.
        Assert.Equal(1, recibidas);
    }

    [Fact]
    public async Task Regenerar_la_clave_anula_los_enlaces_de_antes()
    {
        await using var m = await Montaje.ArrancarAsync();
        m.Sesion(Id1);
        var viejo = m.Servidor.EnlaceDeSesion(Montaje.Evento, Id1)!;
        Assert.Equal(HttpStatusCode.OK, (await m.Http.GetAsync(viejo)).StatusCode);

        // Regenerating rotates the signing key, so the link signed with the old key answers 404
        // afterwards.
        Assert.True(m.Servidor.RegenerarClave());

        Assert.Equal(HttpStatusCode.NotFound, (await m.Http.GetAsync(viejo)).StatusCode);
        var nuevo = m.Servidor.EnlaceDeSesion(Montaje.Evento, Id1)!;
        Assert.Equal(HttpStatusCode.OK, (await m.Http.GetAsync(nuevo)).StatusCode);

        // La clave nueva queda guardada: tras reiniciar, el enlace nuevo sigue valiendo.
        var tokenNuevo = nuevo[(nuevo.IndexOf("?k=") + 3)..];
        // The new store has no key in memory and reads it from the file, so the new token still
        // validates as it would after a restart.
        Assert.True(new TokensDeRedLocal(new AlmacenDeClaveLocal(_ => { }, m.RutaDeLaClave))
            .EsValido(AmbitoDeAcceso.Sesion, Montaje.Evento, Id1, tokenNuevo));
    }

    [Fact]
    public async Task Rotar_los_enlaces_del_evento_los_anula_tambien_tras_reiniciar()
    {
        await using var m = await Montaje.ArrancarAsync();
        var galeria = m.Servidor.EnlaceDeGaleria(Montaje.Evento)!;
        var token = galeria[(galeria.IndexOf("?k=") + 3)..];

        m.Servidor.RotarEnlacesDelEvento(Montaje.Evento);

        // The checker gets the rotations path (the key path with a .rotaciones extension), so the
        // event rotation written by the server applies to it too.
        Assert.False(new TokensDeRedLocal(new AlmacenDeClaveLocal(_ => { }, m.RutaDeLaClave), null, m.Almacen.RutaDeRotaciones)
            .EsValido(AmbitoDeAcceso.Galeria, Montaje.Evento, null, token));
    }

    [Fact]
    public async Task La_comprobacion_de_la_red_repasa_los_pasos_en_este_equipo()
    {
        // The setup is built without starting the server; the network check starts it, as the
        // later Activo assertion shows.
        await using var m = new Montaje();
        var comprobacion = new ComprobacionDeRedLocal(m.Servidor);

        var resultado = await comprobacion.EjecutarAsync(m.Ajustes());

        // The steps come back in this fixed order.
        Assert.Equal(["wifi", "red", "impresora", "servidor", "autoprueba", "cortafuegos"], resultado.Pasos.Select(p => p.Id));
        Assert.Equal(EstadoDelPaso.Correcto, resultado.Pasos.Single(p => p.Id == "autoprueba").Estado);
        Assert.True(resultado.PuedeActivarse);
        Assert.Equal($"http://127.0.0.1:{m.Puerto}", resultado.DireccionBase);
        Assert.True(m.Servidor.Activo);
        // Here the only address offered is 127.0.0.1.
        Assert.Equal("127.0.0.1", Assert.Single(comprobacion.Opciones(null)).ToString());
    }
}
