using System.Net;
using TorvoTec.Core.Modelo;

namespace TorvoTec.RedLocal;

/// <summary>
/// Repasa en un momento toda la cadena de la red local y deja en cada paso una
/// frase llana: qué ha encontrado y, si algo va mal, qué hay que mover.
/// </summary>
public sealed class ComprobacionDeRedLocal
{
    private readonly ServidorDeRedLocal servidor;
    private readonly Func<int?> _adaptadoresWifi;

    /// <summary>Las direcciones buenas, con el adaptador y la red que la atestiguan.</summary>
    private readonly Func<IReadOnlyList<CandidataDeDireccion>> _metadatos;

    /// <summary>La «Dirección IP» de la impresora seleccionada, si la hay.</summary>
    private readonly Func<string?> _ipDeLaImpresora;

    private readonly Func<int, string?, EstadoDelCortafuegos> _cortafuegos;

    /// <summary>Comprueba por dentro que el enlace de prueba responde.</summary>
    private readonly Func<string, Task<bool>> _responde;

    /// <param name="adaptadoresWifi">Por qué adaptadores anda el Wi-Fi ahora mismo; si no se sabe, null.</param>
    public ComprobacionDeRedLocal(
        ServidorDeRedLocal servidor,
        Func<IReadOnlyList<CandidataDeDireccion>>? metadatos = null,
        Func<string?>? ipDeLaImpresora = null,
        Func<int, string?, EstadoDelCortafuegos>? cortafuegos = null,
        Func<string, Task<bool>>? responde = null,
        Func<int?>? adaptadoresWifi = null)
    {
        this.servidor = servidor;
        // A null argument falls back to reading the real system, so any subset of dependencies can
        // be faked.
        _adaptadoresWifi = adaptadoresWifi ?? RedInalambrica.AdaptadoresWifi;
        _metadatos = metadatos ?? DireccionesDeRedLocal.LeerDelSistema;
        _ipDeLaImpresora = ipDeLaImpresora ?? (() => null);
        _cortafuegos = cortafuegos
            ?? ((puerto, adaptador) => CortafuegosDeWindows.Consultar(puerto, Environment.ProcessPath, adaptador));
        _responde = responde ?? RespondeDeVerdadAsync;
    }

    /// <summary>Qué direcciones puede elegir, ya etiquetadas con su adaptador y su red.</summary>
    public IReadOnlyList<OpcionDeRed> Opciones(string? preferida)
    {
        var metadatos = _metadatos();

        var opciones = new List<OpcionDeRed>();
        opciones.AddRange(servidor.DireccionesCandidatas(preferida)
            .Select(d => new OpcionDeRed(d, Etiqueta(d, metadatos))));

        return opciones.AsReadOnly();
    }

    private static string Etiqueta(
        IPAddress direccion,
        IReadOnlyList<CandidataDeDireccion> metadatos)
    {
        // If the metadata holds duplicates, the first entry with an equal address wins.
        var dato = metadatos.FirstOrDefault(c => c.Direccion.Equals(direccion));

        // Sin datos del adaptador, la dirección va tal cual.
        if (dato is null)
            return direccion.ToString();

        var adaptador = string.IsNullOrWhiteSpace(dato.Adaptador) ? "—" : dato.Adaptador;

        // A known network name selects the Wi-Fi label; otherwise the address is labelled as
        // wired.
        return dato.Red is { } red
            ? Idioma("NRed_Comp_Etiqueta_Wifi", adaptador, red, direccion)
            : Idioma("NRed_Comp_Etiqueta_Cable", adaptador, direccion);
    }

    /// <summary>
    /// Repasa la cadena paso a paso y devuelve cada paso con su estado.
    /// </summary>
    public async Task<ResultadoDeComprobacion> EjecutarAsync(
        TorvoTec.Core.Modelo.RedLocal ajustes,
        CancellationToken cancelacion = default)
    {
        var pasos = new List<PasoDeComprobacion>();

        // ── 1) El Wi-Fi ──
        // En el escritorio da igual, y en la portátil el Wi-Fi suele estar apagado
        // por inercia: que el aviso nombre cómo encenderlo, no que se entere a solas.
        var adaptadoresWifi = _adaptadoresWifi();

        // A null count means the adaptors could not be read. Both zero and null only warn and
        // never stop the check.
        switch (adaptadoresWifi)
        {
            case > 0:
                pasos.Add(new PasoDeComprobacion("wifi", EstadoDelPaso.Correcto, Idioma("NRed_Comp_WifiOk")));
                break;

            case 0:
                pasos.Add(new PasoDeComprobacion("wifi", EstadoDelPaso.Aviso, Idioma("NRed_Comp_SinWifi")));
                break;

            default:
                pasos.Add(new PasoDeComprobacion("wifi", EstadoDelPaso.Aviso, Idioma("NRed_Comp_WifiDesconocido")));
                break;
        }

        // ── 2) La red ──

        var candidatas = servidor.DireccionesCandidatas(ajustes.DireccionPreferida);

        // With no candidate address nothing further can be tested. The result carries no address,
        // network or base address.
        if (candidatas.Count == 0)
        {
            pasos.Add(new PasoDeComprobacion(
                "red",
                EstadoDelPaso.Fallo,
                Idioma("NRed_Comp_SinRed")));

            return new ResultadoDeComprobacion(pasos, null, null, null);
        }

        // Only the first candidate is tested, so the order DireccionesCandidatas returns decides
        // which address is checked.
        var direccion = candidatas[0];
        var metadatos = _metadatos();
        // dato is null when the metadata has no entry for this address. The gateway, network and
        // adaptor then pass on as null.
        var dato = metadatos.FirstOrDefault(c => c.Direccion.Equals(direccion));

        // Una misma máquina puede ser visible de más formas a la vez (cable y Wi-Fi):
        // no se deja elegir a ciegas, se enseña por cuál se le ve.
        pasos.Add(new PasoDeComprobacion(
            "red",
            EstadoDelPaso.Correcto,
            Idioma("NRed_Comp_RedOk", Etiqueta(direccion, metadatos))));

        // ── 3) La impresora ──
        // Si la dirección elegida está en la misma red que la impresora, se avisa.
        var ipDeLaImpresora = _ipDeLaImpresora();

        if (EsLaRedDeLaImpresora(ipDeLaImpresora, direccion, dato?.PuertaDeEnlace))
            pasos.Add(new PasoDeComprobacion(
                "impresora",
                EstadoDelPaso.Aviso,
                Idioma("NRed_Comp_RedDeLaImpresora", ipDeLaImpresora)));
        else
            pasos.Add(new PasoDeComprobacion(
                "impresora",
                EstadoDelPaso.Correcto,
                Idioma("NRed_Comp_NoEsLaDeLaImpresora")));

        // ── 4) Arrancar y comprobar por dentro ──
        // Arranca con estos mismos ajustes, ya habilitado.
        var ajustesDeEnsayo = new TorvoTec.Core.Modelo.RedLocal
        {
            Habilitada = true,
            Puerto = ajustes.Puerto,
            GaleriaDelEvento = ajustes.GaleriaDelEvento,
            ControlRemoto = ajustes.ControlRemoto,
            DireccionPreferida = ajustes.DireccionPreferida,
        };

        var arranque = await servidor.ArrancarAsync(ajustesDeEnsayo, cancelacion);

        if (!arranque.Arrancado)
        {
            pasos.Add(new PasoDeComprobacion(
                "servidor",
                EstadoDelPaso.Fallo,
                arranque.Motivo ?? Idioma("NRed_Comp_NoArranca")));

            // After a failed start the self-test and firewall steps are not added, and there is no
            // base address to report.
            return new ResultadoDeComprobacion(pasos, direccion, dato?.Red, null);
        }

        pasos.Add(new PasoDeComprobacion(
            "servidor",
            EstadoDelPaso.Correcto,
            Idioma("NRed_Comp_ServidorOk", arranque.DireccionBase)));

        // GET al enlace de prueba del propio servidor.
        var enlace = servidor.EnlaceDePrueba();

        // A null link counts as no response, and _responde is not called.
        var responde = enlace is not null && await _responde(enlace);

        pasos.Add(responde
            ? new PasoDeComprobacion("autoprueba", EstadoDelPaso.Correcto, Idioma("NRed_Comp_AutopruebaOk"))
            : new PasoDeComprobacion(
                "autoprueba",
                EstadoDelPaso.Fallo,
                Idioma("NRed_Comp_NoResponde", arranque.DireccionBase)));

        // ── 5) El cortafuegos ──
        // Windows no plantea la pregunta: tira la petición en silencio.
        pasos.Add(PasoDelCortafuegos(_cortafuegos(TorvoTec.Core.Modelo.RedLocal.NormalizarPuerto(ajustes.Puerto), dato?.Adaptador)));

        return new ResultadoDeComprobacion(pasos, direccion, dato?.Red, arranque.DireccionBase);
    }

    /// <summary>
    /// Si la IP de la impresora está en la misma red que la dirección del equipo.
    /// </summary>
    internal static bool EsLaRedDeLaImpresora(string? ipDeLaImpresora, IPAddress direccionDelEquipo, IPAddress? puertaDeEnlace)
    {
        // A null or unparsable printer IP means no match, so the printer step reports Correcto.
        if (!IPAddress.TryParse(ipDeLaImpresora, out var ipImpresora))
            return false;

        // La puerta de enlace es la prueba sólida: si la IP de la impresora es la
        // del router de esa red, está en ella. Si no, se mira la aproximación de
        // los tres primeros octetos.
        if (puertaDeEnlace is not null && puertaDeEnlace.Equals(ipImpresora))
            return true;

        var delEquipo = direccionDelEquipo.GetAddressBytes();
        var deLaImpresora = ipImpresora.GetAddressBytes();

        return delEquipo.Length == 4 && deLaImpresora.Length == 4
            && delEquipo[0] == deLaImpresora[0]
            && delEquipo[1] == deLaImpresora[1]
            && delEquipo[2] == deLaImpresora[2];
    }

    /// <summary>
    /// Un comprobador del cortafuegos que no llega a mirar sigue sin haberse
    /// comprobado: no puede salir «todo a punto» como si hubiera dado un sí.
    /// </summary>
    public static PasoDeComprobacion PasoDelCortafuegos(EstadoDelCortafuegos estado)
    {
        // Order matters. A public network warns first, then an unknown state. An active firewall
        // warns unless an inbound rule is confirmed true, and an inactive one passes whatever the
        // rules.
        if (estado.RedPublica)
            return new PasoDeComprobacion("cortafuegos", EstadoDelPaso.Aviso, Idioma("NRed_Comp_RedPublica"));

        if (estado.Activo is null)
            return new PasoDeComprobacion("cortafuegos", EstadoDelPaso.Aviso, Idioma("NRed_Comp_CortafuegosDesconocido"));

        if (estado.Activo == true && estado.HayReglaDeEntrada != true)
            return new PasoDeComprobacion("cortafuegos", EstadoDelPaso.Aviso, Idioma("NRed_Comp_Cortafuegos"));

        return new PasoDeComprobacion("cortafuegos", EstadoDelPaso.Correcto, Idioma("NRed_Comp_CortafuegosOk"));
    }

    private static async Task<bool> RespondeDeVerdadAsync(string enlace)
    {
        try
        {
            // Four seconds bound the request. A timeout surfaces as TaskCanceledException and ends
            // as false, as does any non-2xx status.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };

            var respuesta = await http.GetAsync(enlace);

            return respuesta.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Only these exception types become false; any other propagates to the caller.
            return false;
        }
    }

    private static string Idioma(string clave, params object?[] valores)
        => TorvoTec.Core.Idiomas.TextosDelNucleo.T(clave, valores);
}
