/*
 * Tests the rules the local-network links depend on: signed access tokens, id validation, which
 * client addresses are served, how listen addresses are chosen and ordered, and when the server
 * refuses to start. ClaveFija holds a key the test can remove partway through. The last three
 * tests start a real server, directly or through Montaje. They check the reason codes, that a
 * failed restart keeps the previous listener, and how requests are filtered by Host header and
 * path.
 */
using System.Net;
using System.Net.Sockets;
using TorvoTec.RedLocal;
using AjustesDeRed = TorvoTec.Core.Modelo.RedLocal;

namespace TorvoTec.Tests.RedLocal;

/// <summary>Las reglas de las que dependen los enlaces: claves, identificadores, direcciones y arranque.</summary>
public class ReglasDeRedLocalTests
{
    /// <summary>
    /// Key store holding whatever key the test sets. It never rotates, so Rotar always returns
    /// false.
    /// </summary>
    private sealed class ClaveFija(byte[]? clave) : IAlmacenDeClave
    {
        public byte[]? Clave { get; set; } = clave;
        public byte[]? LeerOCrear() => Clave;
        public bool Rotar() => false;
    }

    [Fact]
    public void El_token_vale_solo_para_su_ambito_su_evento_y_su_sesion_hasta_que_caduca()
    {
        var hoy = new DateTimeOffset(2026, 10, 23, 12, 0, 0, TimeSpan.Zero);
        var ahora = hoy;
        var almacen = new ClaveFija(new byte[32]);
        // The clock lambda closes over the local variable, so reassigning ahora shifts the tokens'
        // time without rebuilding them.
        var tokens = new TokensDeRedLocal(almacen, () => ahora);

        var token = tokens.Crear(AmbitoDeAcceso.Sesion, "boda", "s1")!;
        Assert.Equal(27, token.Length);
        // A token binds scope, event and session together; changing any one of the three makes it
        // invalid.
        Assert.True(tokens.EsValido(AmbitoDeAcceso.Sesion, "boda", "s1", token));
        Assert.False(tokens.EsValido(AmbitoDeAcceso.Sesion, "boda", "s2", token));
        Assert.False(tokens.EsValido(AmbitoDeAcceso.Sesion, "fiesta", "s1", token));
        Assert.False(tokens.EsValido(AmbitoDeAcceso.Galeria, "boda", null, token));

        // The validity window includes its end: exactly DiasDeValidez days after creation still
        // passes, and one day more fails.
        ahora = hoy.AddDays(TokensDeRedLocal.DiasDeValidez);
        Assert.True(tokens.EsValido(AmbitoDeAcceso.Sesion, "boda", "s1", token));
        ahora = hoy.AddDays(TokensDeRedLocal.DiasDeValidez + 1);
        Assert.False(tokens.EsValido(AmbitoDeAcceso.Sesion, "boda", "s1", token));

        // Sin clave no se firma ni se acepta nada.
        ahora = hoy;
        // With the key removed, creation returns null and a token signed earlier is rejected too.
        almacen.Clave = null;
        Assert.Null(tokens.Crear(AmbitoDeAcceso.Prueba, "prueba"));
        Assert.False(tokens.EsValido(AmbitoDeAcceso.Sesion, "boda", "s1", token));
    }

    /// <summary>
    /// Empty, one character, a string ending in an asterisk, and an overly long string. Each must
    /// return false rather than throw.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("a")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAA*")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public void Un_token_mal_formado_no_vale(string token)
        => Assert.False(new TokensDeRedLocal(new ClaveFija(new byte[32])).EsValido(AmbitoDeAcceso.Prueba, "prueba", null, token));

    /// <summary>
    /// Rotation is per event and per scope. Gallery and remote-control tokens of the rotated event
    /// die, while its session tokens and other events' tokens survive. A gallery token created
    /// after the rotation is accepted.
    /// </summary>
    [Fact]
    public void Rotar_un_evento_anula_su_galeria_y_su_mando_pero_no_sus_sesiones_ni_otros_eventos()
    {
        var tokens = new TokensDeRedLocal(new ClaveFija(new byte[32]));
        var galeria = tokens.Crear(AmbitoDeAcceso.Galeria, "boda");
        var mando = tokens.Crear(AmbitoDeAcceso.Mando, "boda");
        var sesion = tokens.Crear(AmbitoDeAcceso.Sesion, "boda", "s1");
        var otro = tokens.Crear(AmbitoDeAcceso.Galeria, "fiesta");

        tokens.Rotar("boda");

        Assert.False(tokens.EsValido(AmbitoDeAcceso.Galeria, "boda", null, galeria));
        Assert.False(tokens.EsValido(AmbitoDeAcceso.Mando, "boda", null, mando));
        Assert.True(tokens.EsValido(AmbitoDeAcceso.Sesion, "boda", "s1", sesion));
        Assert.True(tokens.EsValido(AmbitoDeAcceso.Galeria, "fiesta", null, otro));
        Assert.True(tokens.EsValido(AmbitoDeAcceso.Galeria, "boda", null, tokens.Crear(AmbitoDeAcceso.Galeria, "boda")));
    }

    /// <summary>
    /// Ids end up in URL paths and folder names. In these cases letters, digits, dashes and
    /// underscores pass. Empty, dot-dot, slash, space, a non-ASCII letter and an overly long id are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("boda-ana-gonzalo", true)]
    [InlineData("20261023_120000_001", true)]
    [InlineData("prueba", true)]
    [InlineData("", false)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    [InlineData("a b", false)]
    [InlineData("año", false)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    public void Un_id_entra_en_la_ruta_solo_si_es_seguro(string id, bool valido)
        => Assert.Equal(valido, EnlacesDeRedLocal.EsIdValido(id));

    /// <summary>
    /// Allowed: loopback, the private IPv4 blocks, IPv4 link-local, IPv6 link-local and
    /// unique-local, and IPv4-mapped forms of private addresses. Refused: an address just past the
    /// private 172 block, public and documentation addresses, including their mapped form.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.9", true)]
    [InlineData("172.31.255.1", true)]
    [InlineData("192.168.1.20", true)]
    [InlineData("169.254.3.4", true)]
    [InlineData("::1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12::5", true)]
    [InlineData("::ffff:192.168.1.20", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("203.0.113.5", false)]
    [InlineData("::ffff:203.0.113.5", false)]
    [InlineData("2001:db8::1", false)]
    public void Solo_se_atiende_al_propio_equipo_y_a_la_red_local(string cliente, bool permitido)
        => Assert.Equal(permitido, DireccionesDeRedLocal.EsClientePermitido(IPAddress.Parse(cliente)));

    [Fact]
    public void Se_eligen_las_privadas_con_el_wifi_delante_y_la_preferida_manda()
    {
        var cable = new CandidataDeDireccion(IPAddress.Parse("10.0.0.5"), "Ethernet", null, IPAddress.Parse("10.0.0.1"));
        var suelta = new CandidataDeDireccion(IPAddress.Parse("172.20.0.2"), "vEthernet", null, null);
        var wifi = new CandidataDeDireccion(IPAddress.Parse("192.168.1.20"), "Wi-Fi", "Boda", IPAddress.Parse("192.168.1.1"));
        var publica = new CandidataDeDireccion(IPAddress.Parse("203.0.113.5"), "WAN", null, null);

        // Input has a public address and a duplicate, and both are dropped. The expected order is
        // Wi-Fi first, then the wired address with a gateway, then the gateway-less virtual one,
        // whatever the input order.
        var elegidas = DireccionesDeRedLocal.Elegir([suelta, cable, publica, wifi, wifi]);

        Assert.Equal(["192.168.1.20", "10.0.0.5", "172.20.0.2"], elegidas.Select(d => d.ToString()));
        // Preferir moves the chosen address to the front and keeps the rest in order. An unknown
        // or null preference returns the very same list instance.
        Assert.Equal(["172.20.0.2", "192.168.1.20", "10.0.0.5"],
            DireccionesDeRedLocal.Preferir(elegidas, "172.20.0.2").Select(d => d.ToString()));
        Assert.Same(elegidas, DireccionesDeRedLocal.Preferir(elegidas, "10.9.9.9"));
        Assert.Same(elegidas, DireccionesDeRedLocal.Preferir(elegidas, null));
    }

    [Fact]
    public async Task Sin_clave_o_sin_red_privada_no_arranca_y_para_el_que_habia()
    {
        var almacen = new ClaveFija(new byte[32]);
        IReadOnlyList<IPAddress> direcciones = [IPAddress.Loopback];
        // The address lambda closes over the local list, so reassigning direcciones changes what
        // the next start attempt sees.
        await using var servidor = new ServidorDeRedLocal(_ => null, new PuenteDeControlRemoto(), almacen, () => direcciones, _ => { });
        var ajustes = new AjustesDeRed { Habilitada = true, Puerto = Montaje.PuertoLibre() };

        Assert.True((await servidor.ArrancarAsync(ajustes)).Arrancado);
        // Losing every private address stops the server that was already running, not just the new
        // start, and reports SinRedPrivada.
        direcciones = [];
        var sinRed = await servidor.ArrancarAsync(ajustes);
        Assert.Equal(MotivosDeRedLocal.SinRedPrivada, sinRed.Motivo);
        Assert.False(servidor.Activo);

        direcciones = [IPAddress.Loopback];
        // Without a key the start reports SinClave, and no base address remains published.
        almacen.Clave = null;
        Assert.Equal(MotivosDeRedLocal.SinClave, (await servidor.ArrancarAsync(ajustes)).Motivo);
        Assert.Null(servidor.DireccionBase);

        // The key is still missing here, yet the reason is Desactivada, so the disabled check
        // comes before the key check.
        ajustes.Habilitada = false;
        Assert.Equal(MotivosDeRedLocal.Desactivada, (await servidor.ArrancarAsync(ajustes)).Motivo);
    }

    [Fact]
    public async Task Con_el_puerto_ocupado_falla_y_sigue_el_servidor_de_antes()
    {
        await using var m = await Montaje.ArrancarAsync();
        var cambios = 0;
        // Counts state changes to prove that starting again with identical settings does nothing.
        m.Servidor.EstadoCambiado += (_, _) => cambios++;

        // Los mismos ajustes no lo reinician.
        Assert.True((await m.Servidor.ArrancarAsync(m.Ajustes())).Arrancado);
        Assert.Equal(0, cambios);

        // Keeps a loopback port busy so the server's attempt to move to it fails.
        var ocupante = new TcpListener(IPAddress.Loopback, 0);
        ocupante.Start();
        try
        {
            var ocupado = ((IPEndPoint)ocupante.LocalEndpoint).Port;
            var fallo = await m.Servidor.ArrancarAsync(m.Ajustes(ocupado));

            // The reason names the busy port. The server keeps its old base address, and the test
            // link on that port still answers.
            Assert.Equal(MotivosDeRedLocal.PuertoOcupado(ocupado), fallo.Motivo);
            Assert.Equal($"http://127.0.0.1:{m.Puerto}", m.Servidor.DireccionBase);
            var enlace = m.Servidor.EnlaceDePrueba()!;
            Assert.Equal(HttpStatusCode.OK, (await m.Http.GetAsync(enlace)).StatusCode);
        }
        finally
        {
            ocupante.Stop();
        }
    }

    [Fact]
    public async Task Solo_responde_a_peticiones_dirigidas_a_una_ip()
    {
        await using var m = await Montaje.ArrancarAsync();
        var enlace = m.Servidor.EnlaceDePrueba()!;
        using var porNombre = new HttpRequestMessage(HttpMethod.Get, enlace);
        // A Host header carrying a name instead of an IP must be refused with 403.
        porNombre.Headers.Host = "cabina.example";

        Assert.Equal(HttpStatusCode.Forbidden, (await m.Http.SendAsync(porNombre)).StatusCode);
        // An encoded dot-dot in a gallery path gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await m.Http.GetAsync($"http://127.0.0.1:{m.Puerto}/g/..%2Fx?k=")).StatusCode);
    }
}
