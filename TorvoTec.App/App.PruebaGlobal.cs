/*
 * Runs an end-to-end check of the booth app, with each step driving the booth window, the account,
 * the camera, the local network server or printing. Each step returns null on success or a failure
 * text. `Paso` and `probar` turn that result into an OK or FALLO console line, count passes in
 * `bien` and collect failures in `fallos`. Steps share `ventana`, `evento`, `repositorio` and
 * `camara`, plus a frame counter fed by `AlRecibirFotograma`. Most checks compare file counts in
 * the event's data folders before and after a session. The small nested classes carry one
 * parameter each and reach that shared state through `pruebas`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using TorvoTec.App.Cabina;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta;
using TorvoTec.Printing;
using TorvoTec.RedLocal;
using TorvoTec.Storage;

namespace TorvoTec.App;

public partial class App : System.Windows.Application
{
    private sealed partial class PruebaGlobal
    {
    /// <summary>
    /// Counts matching files in every subfolder under a folder of the event's data directory, and
    /// returns 0 when the folder does not exist yet. A session that creates the folder still gives
    /// a correct difference, for example 0 before and 3 after gives +3. It requires `evento` to be
    /// set.
    /// </summary>
    internal int contar(string sub, string patron = "*.*")
    {
        var carpeta = Path.Combine(evento!.CarpetaDeDatos, sub);
        return Directory.Exists(carpeta) ? Directory.EnumerateFiles(carpeta, patron, System.IO.SearchOption.AllDirectories).Count() : 0;
    }

    /// <summary>
    /// Hace una sesión del modo indicado, espera a que se acabe y cuenta los ficheros nuevos; comprueba lo que pide
    /// ese modo y, después, lo que pida <paramref name="comprobar"/>.
    /// </summary>
    internal async System.Threading.Tasks.Task<string?> hacerSesion(ModoCaptura modo, string nombre, System.Func<string?>? comprobar = null)
    {
        // These snapshots are taken before the session starts so the recounts afterwards give only
        // the new files. For example, Originals at 10 before and 14 after is logged as +4.
        var originales = contar("Originals"); var gifs = contar("GIF"); var videos = contar("Videos"); var copias = contar("Prints", "*.jpg");
        var tiempo = Stopwatch.StartNew();
        var sesion = ventana!.EjecutarSesionDeMuestraAsync(modo);
        // Races the session against a 120 s delay. If the delay finishes first, the step is judged
        // stuck, a screenshot is saved, and no file checks run.
        if (await System.Threading.Tasks.Task.WhenAny(sesion, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(120))) != sesion)
        {
            Pantallazo(nombre + "-atascada");
            return $"no terminó en 120 s";
        }
        // Leaves a 2 s margin after the session task completes before taking the screenshot and
        // recounting.
        await System.Threading.Tasks.Task.Delay(2000);
        Pantallazo(nombre + "-final");
        var nuevos = (originales: contar("Originals") - originales, gifs: contar("GIF") - gifs, videos: contar("Videos") - videos,
                      copias: contar("Prints", "*.jpg") - copias);
        Anotar(
            $"      {nombre}: {tiempo.Elapsed.TotalSeconds:0.0} s; originales +{nuevos.originales}, GIF +{nuevos.gifs}, vídeos +{nuevos.videos}, copias +{nuevos.copias}");
        // Goes back to the start screen and waits before judging, so the next step begins from the
        // start screen whatever this one returns.
        ventana.VolverAlInicioDeMuestra();
        await System.Threading.Tasks.Task.Delay(1500);
        // Y a revisar, con la carpeta ya al día
        if (modo == ModoCaptura.Foto && (nuevos.originales <= 0 || nuevos.copias <= 0)) return "sin fotos o sin copia";
        // GIF and boomerang are both counted in the GIF folder. `comprobar` only runs when the
        // mode's own file check has passed.
        if (modo == ModoCaptura.Gif && nuevos.gifs <= 0) return "no se generó el GIF";
        if (modo == ModoCaptura.Boomerang && nuevos.gifs <= 0) return "no se generó el boomerang";
        if (modo == ModoCaptura.Video && nuevos.videos <= 0) return "no se generó el vídeo";
        return comprobar?.Invoke();
    }

    /// <summary>La copia más nueva del evento, en JPEG.</summary>
    internal string? ultimaCopia()
    {
        // Picks the JPEG with the latest last-write time anywhere under Prints, skipping paths
        // that contain "Miniatura" in any letter case. It returns null when the folder is missing
        // or nothing matches.
        var carpeta = Path.Combine(evento!.CarpetaDeDatos, "Prints");
        return Directory.Exists(carpeta)
            ? new DirectoryInfo(carpeta).EnumerateFiles("*.jpg", SearchOption.AllDirectories)
                .Where(f => !f.FullName.Contains("Miniatura", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
            : null;
    }

    internal async System.Threading.Tasks.Task<string?> pasoAcceso()
    {
        ventana!.MostrarElAccesoDeMuestra();
        await System.Threading.Tasks.Task.Delay(800);
        Pantallazo("01-acceso");
        // Passes only when the window reports the access screen as visible after 0.8 s.
        return ventana.AccesoALaVista ? null : "la pantalla de acceso no salió";
    }

    internal async System.Threading.Tasks.Task<string?> pasoEntrar()
    {
        // Both account values must be non-empty before any login is tried.
        if (string.IsNullOrEmpty(correo) || string.IsNullOrEmpty(clave)) return "faltan las variables de entorno de la cuenta";
        var entrada = await Cuenta.IniciarSesionAsync(correo, clave, true);
        if (!entrada.Exito) return "no entra: " + entrada.Motivo;
        // After a successful login the window is told the account changed and asked to show access
        // again. Success means the access screen no longer covers it.
        AvisarCuentaCambiada();
        ventana!.MostrarElAccesoDeMuestra();
        await System.Threading.Tasks.Task.Delay(1500);
        Pantallazo("02-tras-entrar");
        return ventana.AccesoALaVista ? "el acceso sigue tapando tras entrar" : null;
    }

    internal async System.Threading.Tasks.Task<string?> pasoPerfilYAcceso()
    {
        var perfil = await Cuenta.ObtenerPerfilAsync();
        var acceso = await Cuenta.ObtenerAccesoAsync(true);
        var planes = await Cuenta.ObtenerPlanesAsync();
        // Only the profile and access results decide the step. The plan list is logged, and a null
        // value logs as 0. The Pro flag is read from `Cuenta.AccesoActual` after all three calls.
        Anotar($"      perfil: {(perfil.Exito ? perfil.Valor!.Plan.ToString() : perfil.Motivo)}; Pro: {Cuenta.AccesoActual.EsPro}; planes: {planes.Valor?.Count ?? 0}");
        return perfil.Exito && acceso.Exito ? null : $"perfil {perfil.Motivo} / acceso {acceso.Motivo}";
    }

    internal async System.Threading.Tasks.Task<string?> pasoEventoDeLaCuenta()
    {
        var suyos = repositorio!.Listar();
        // Replaces `evento` with the repository's copy that has the same Id, keeping the old
        // object if the list lacks it. The owner check then uses the stored copy. With no session,
        // the comparison is against null.
        evento = suyos.FirstOrDefault(e => e.Id == evento!.Id) ?? evento;
        Anotar($"      eventos de la cuenta: {suyos.Count}; dueño del de prueba: {(evento!.Cuenta == null ? "ninguno" : "la cuenta")}");
        await System.Threading.Tasks.Task.CompletedTask;
        return evento.Cuenta == Cuenta.SesionActual?.UsuarioId ? null : "el evento no quedó a nombre de la cuenta";
    }

    internal async System.Threading.Tasks.Task<string?> pasoSoloLosDeCadaCuenta()
    {
        // Con otra sesión guardada no debe ver el evento de la primera
        var mia = RepositorioDeEventos.CuentaActual;
        // Temporarily points the static current account at a made-up one, counts what the
        // repository lists, and restores the saved value. Zero listed events is a pass.
        RepositorioDeEventos.CuentaActual = "otra-cuenta-de-prueba";
        var vistos = repositorio!.Listar().Count;
        RepositorioDeEventos.CuentaActual = mia;
        await System.Threading.Tasks.Task.CompletedTask;
        return vistos == 0 ? null : $"otra cuenta ve {vistos} evento(s)";
    }

    internal async System.Threading.Tasks.Task<string?> pasoEventoNuevo()
    {
        // Creates, renames and saves, then passes if any listed event carries the new name and the
        // current user's id.
        var nuevo = repositorio!.Crear("Global creado");
        nuevo.Nombre = "Global renombrado";
        repositorio.Guardar(nuevo);
        var lista = repositorio.Listar();
        await System.Threading.Tasks.Task.CompletedTask;
        return lista.Any(e => e.Nombre == "Global renombrado" && e.Cuenta == Cuenta.SesionActual?.UsuarioId)
            ? null : "el evento nuevo no aparece con su nombre y dueño";
    }

    internal async System.Threading.Tasks.Task<string?> pasoConCamara()
    {
        // Polls until the camera reports connected, for up to 60 s as the failure text says.
        var llegada = await Hasta(() => CameraConnected(camara!), 60);
        return llegada ? null : "sin cámara en 60 s";
    }

    internal async System.Threading.Tasks.Task<string?> pasoInicioConCamara()
    {
        var fps = await MedirFpsAsync();
        Pantallazo("03-inicio");
        Anotar($"      {fps:0.0} fps");
        // 8 fps is the minimum frame rate every live-view check in this class accepts.
        return fps >= 8 ? null : $"solo {fps:0.0} fps";
    }

    internal async System.Threading.Tasks.Task<string?> pasoGeneralConCamara()
    {
        // Opens the camera page of the general settings and waits 1 s. It then restarts live view
        // before measuring, so the rate is taken with that page open.
        ventana!.AbrirAjustesGenerales("camara");
        await System.Threading.Tasks.Task.Delay(1000);
        await camara!.IniciarVistaEnVivoAsync();
        var fps = await MedirFpsAsync();
        Pantallazo("05-general-camara-en-vivo");
        Anotar($"      {fps:0.0} fps en la página de cámara");
        return fps >= 8 ? null : $"solo {fps:0.0} fps";
    }

    internal System.Threading.Tasks.Task<string?> pasoFotoByn()
    {
        return hacerSesion(ModoCaptura.Foto, "06-foto-byn", comprobarByn);
    }

    internal string? comprobarByn()
    {
        // La copia no debe conservar el color más que con una desviación mínima entre los canales
        var (r, g, b) = ColorMedio(ultimaCopia());
        Anotar($"      color medio R={r:0} G={g:0} B={b:0}");
        return Math.Abs(r - b) < 8 ? null : "la copia no parece en blanco y negro";
    }

    internal System.Threading.Tasks.Task<string?> pasoFotoSepia()
    {
        return hacerSesion(ModoCaptura.Foto, "07-foto-sepia", comprobarSepia);
    }

    internal string? comprobarSepia()
    {
        var (r, g, b) = ColorMedio(ultimaCopia());
        Anotar($"      color medio R={r:0} G={g:0} B={b:0}");
        // Red must exceed blue by more than 10. For example, R=140 and B=125 passes, while R=130
        // and B=125 fails.
        return r > b + 10 ? null : "la copia no tira a sepia";
    }

    internal async System.Threading.Tasks.Task<string?> pasoCroma()
    {
        // Toma el color del telón de un fotograma del visor
        await camara!.IniciarVistaEnVivoAsync();
        // The 3 s wait lets `AlRecibirFotograma` store a frame. Without one there is no colour to
        // key on.
        await System.Threading.Tasks.Task.Delay(3000);
        if (ultimoFotograma == null) return "sin fotograma para tomar el color";
        string clave;
        // The key colour is the average of the frame's central region, as computed by
        // `MuestreoDeColorPrueba`.
        using (var origen = SkiaSharp.SKBitmap.Decode(ultimoFotograma)) clave = MuestreoDeColorPrueba(origen);
        // Un fondo azul liso, fácil de reconocer en la copia
        var fondo = Path.Combine(Path.GetTempPath(), "TorvoTec", "fondo_global.png");
        // Writes a 1200×800 solid blue PNG into a TorvoTec folder under the temp path, creating
        // the folder first.
        Directory.CreateDirectory(Path.GetDirectoryName(fondo)!);
        using (var bitmap = new SkiaSharp.SKBitmap(1200, 800))
        {
            bitmap.Erase(new SkiaSharp.SKColor(0, 0, 255));
            using var imagen = SkiaSharp.SKImage.FromBitmap(bitmap);
            using var codificado = imagen.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(fondo, codificado.ToArray());
        }
        // Enables the green screen with that single background, the sampled colour and tolerance
        // 40. `SinFlash` is copied from `ConFlash` so both settings match. The event is saved
        // before the session so the session uses them.
        evento!.Efectos.PantallaVerde.Habilitado = true;
        evento.Efectos.PantallaVerde.Fondos = new List<string> { fondo };
        evento.Efectos.PantallaVerde.ConFlash.ColorDelTelon = clave;
        evento.Efectos.PantallaVerde.ConFlash.Tolerancia = 40;
        evento.Efectos.PantallaVerde.SinFlash = AjustesDeCroma.Copia(evento.Efectos.PantallaVerde.ConFlash);
        repositorio!.Guardar(evento);
        Anotar("      color del telón tomado de la escena: " + clave);
        return await hacerSesion(ModoCaptura.Foto, "08-croma", () =>
        {
            // El fondo azul tiene que aparecer en la copia en lugar del telón
            var (r, g, b) = ColorMedio(ultimaCopia());
            Anotar($"      color medio R={r:0} G={g:0} B={b:0}");
            // With the blue background replacing the backdrop, the blue average must beat red by
            // more than 15.
            return b > r + 15 ? null : "el fondo azul no aparece en la copia";
        });
    }

    internal System.Threading.Tasks.Task<string?> pasoGif()
    {
        return hacerSesion(ModoCaptura.Gif, "09-gif");
    }

    internal System.Threading.Tasks.Task<string?> pasoBoomerang()
    {
        return hacerSesion(ModoCaptura.Boomerang, "10-boomerang");
    }

    internal System.Threading.Tasks.Task<string?> pasoVideo()
    {
        return hacerSesion(ModoCaptura.Video, "11-video");
    }

    internal async System.Threading.Tasks.Task<string?> pasoGaleria()
    {
        // Always passes; it only records a screenshot of the gallery.
        ventana!.MostrarGaleriaDeMuestra();
        await System.Threading.Tasks.Task.Delay(2500);
        Pantallazo("12-galeria");
        ventana.VolverAlInicioDeMuestra();
        return null;
    }

    internal async System.Threading.Tasks.Task<string?> pasoMando()
    {
        // Con la galería wifi y el mando del móvil encendidos, pide la galería y manda empezar una foto
        // como lo haría un móvil.
        var compartir = evento!.Compartir;
        // Turns on the three sharing options and saves them, then starts the local server and
        // gives it 4 s before checking that it is active.
        compartir.GaleriaWifi = compartir.MandoMovil = compartir.QrLocal = true;
        repositorio!.Guardar(evento);
        ventana!.ArrancarLaRedLocal();
        await System.Threading.Tasks.Task.Delay(4000);
        var servidor = ventana.RedLocal;
        if (servidor is null || !servidor.Activo) return "el servidor no arrancó";

        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var galeria = servidor.EnlaceDeGaleria(evento.Id);
        var mando = servidor.EnlaceDelMando(evento.Id);
        if (galeria is null || mando is null) return "faltan enlaces de galería o mando";

        var galeriaResponde = (await http.GetAsync(galeria)).StatusCode;

        var mandoPartido = new Uri(mando);
        // Takes the text after the first '=' in the link's fragment as the key. For example,
        // "#k=abc" gives "abc", and a fragment with no '=' is used whole.
        var fragmento = mandoPartido.Fragment.TrimStart('#').Split('=', 2);
        var claveDelMando = fragmento[^1];
        // The request base is scheme, host and port plus "/r/" and the event Id, so the link's own
        // path is not reused.
        var baseDelMando = mandoPartido.GetLeftPart(UriPartial.Authority) + "/r/" + evento.Id;

        using var pedirEstado = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, baseDelMando + "/estado");
        // Every request to the remote-control endpoints carries the key in this header, as a phone
        // would.
        pedirEstado.Headers.Add("X-Clave-Cabina", claveDelMando);
        var estado = await http.SendAsync(pedirEstado);
        var estadoTexto = await estado.Content.ReadAsStringAsync();
        Anotar($"      galería {(int)galeriaResponde}; mando /estado {(int)estado.StatusCode}: {estadoTexto}");

        // Counts are taken just before the order so only the photos it triggers are measured.
        var antes = contar("Originals");
        var copiasAntes = contar("Prints", "*.jpg");
        using var orden = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, baseDelMando + "/orden/EmpezarFoto");
        orden.Headers.Add("X-Clave-Cabina", claveDelMando);
        var respuesta = await http.SendAsync(orden);
        Anotar($"      orden EmpezarFoto: {(int)respuesta.StatusCode}");

        // Espera a que haya una copia nueva y la cabina vuelva al inicio.
        var espera = Stopwatch.StartNew();
        // Polls every second for up to 120 s. It stops once a new print JPEG exists and the state
        // text contains "etapa":"Inicio" written without spaces. On timeout it goes on and is
        // judged by the counts.
        while (espera.Elapsed < TimeSpan.FromSeconds(120))
        {
            await System.Threading.Tasks.Task.Delay(1000);
            using var preguntar = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, baseDelMando + "/estado");
            preguntar.Headers.Add("X-Clave-Cabina", claveDelMando);
            var ahora = await (await http.SendAsync(preguntar)).Content.ReadAsStringAsync();
            if (contar("Prints", "*.jpg") > copiasAntes && ahora.Contains("\"etapa\":\"Inicio\"")) break;
        }
        Pantallazo("13-sesion-desde-el-mando");

        var fotos = contar("Originals") - antes;
        Anotar($"      fotos de la sesión pedida por el mando: {fotos}");
        ventana.VolverAlInicioDeMuestra();

        // Failures are reported in this order: gallery not 200, then state not successful, then
        // the order not answered with 204 or no new originals.
        if (galeriaResponde != System.Net.HttpStatusCode.OK) return $"la galería devuelve {(int)galeriaResponde}";
        if (!estado.IsSuccessStatusCode) return $"el estado del mando devuelve {(int)estado.StatusCode}";
        return respuesta.StatusCode == System.Net.HttpStatusCode.NoContent && fotos > 0
            ? null : "el mando no llegó a hacer la sesión";
    }

    internal async System.Threading.Tasks.Task<string?> pasoImpresoraInexistente()
    {
        // Con una impresora que no existe, la impresión tiene que fallar al momento, no quedarse esperando.
        var copia = ultimaCopia();
        // Uses the newest copy, so at least one earlier photo session must have produced one.
        if (copia is null) return "no hay copia que imprimir";
        var impresora = new Impresora { Tipo = TipoDeImpresora.Windows, Nombre = "Impresora inexistente de prueba" };
        var tiempo = Stopwatch.StartNew();
        var resultado = await TorvoTec.App.Cabina.ImpresionDirecta.ImprimirAsync(evento!, copia, impresora, 1);
        Anotar($"      resultado: {(resultado.Correcto ? "enviado" : resultado.Error)} en {tiempo.Elapsed.TotalSeconds:0.0} s");
        // The step passes only when printing fails and returns within 15 s. A success counts as a
        // failure of the step.
        return !resultado.Correcto && tiempo.Elapsed < TimeSpan.FromSeconds(15) ? null : "debería fallar al momento";
    }

    internal System.Threading.Tasks.Task<string?> pasoFotoConGif()
    {
        // Una foto con el GIF generado a la vez
        gifsAntesDelEnganche = contar("GIF");
        return hacerSesion(ModoCaptura.Foto, "13b-foto-con-gif", comprobarEnganche);
    }

    /// <summary>
    /// Set by `pasoFotoConGif` and read by `comprobarEnganche`, so it is only meaningful in that
    /// order.
    /// </summary>
    private int gifsAntesDelEnganche;

    internal string? comprobarEnganche()
    {
        if (contar("GIF") <= gifsAntesDelEnganche) return "no se generó el GIF de la pose";
        return null;
    }

    internal async System.Threading.Tasks.Task<string?> pasoBloqueo()
    {
        // Bloquea la cabina y la desbloquea
        ventana!.Bloquear(false);
        await System.Threading.Tasks.Task.Delay(1500);
        Pantallazo("14-bloqueada");
        ventana.DesbloquearDeMuestra();
        await System.Threading.Tasks.Task.Delay(1000);
        return null;
    }

    internal async System.Threading.Tasks.Task<string?> pasoCaidaDeCamara()
    {
        // Con la cámara simulada no hay proceso que tumbar
        if (!(camara is ServicioDeCamara)) { Anotar("      SALTADO: con la cámara simulada no hay proceso que tumbar"); return null; }
        // Tumba el proceso de la cámara y la cabina debe volver sola
        foreach (var proceso in Process.GetProcessesByName("TorvoTec.CameraHost"))
            try { proceso.Kill(); } catch (Exception) { }
        // The timer starts before the 1.5 s pause, so the logged recovery time includes it.
        var caida = Stopwatch.StartNew();
        await System.Threading.Tasks.Task.Delay(1500);
        var vuelta = await Hasta(() => CameraConnected(camara!), 60);
        if (!vuelta) return "no volvió en 60 s";
        Anotar($"      vuelve en {caida.Elapsed.TotalSeconds:0.0} s");
        var fps = await MedirFpsAsync();
        Anotar($"      {fps:0.0} fps tras volver");
        return fps >= 8 ? null : $"solo {fps:0.0} fps tras volver";
    }

    internal System.Threading.Tasks.Task<string?> pasoFotoTrasCaida()
    {
        // Tras la caída una sesión tiene que salir con foto y copia
        return hacerSesion(ModoCaptura.Foto, "15-foto-tras-caida", null);
    }

    internal async System.Threading.Tasks.Task<string?> pasoCerrarSesion()
    {
        // Comprueba que se cierra la sesión y el acceso vuelve a mandar
        await Cuenta.CerrarSesionAsync();
        AvisarCuentaCambiada();
        ventana!.MostrarElAccesoDeMuestra();
        await System.Threading.Tasks.Task.Delay(1500);
        Pantallazo("16-tras-cerrar-sesion");
        if (!ventana.AccesoALaVista) return "no vuelve al acceso";
        // After logout the access screen must be back and the event list must be empty.
        if (ventana.EventosEnLaLista != 0) return $"quedan {ventana.EventosEnLaLista} eventos a la vista";
        return null;
    }

    internal async System.Threading.Tasks.Task<string?> pasoVolverAEntrar()
    {
        // Reuses the stored email and password without the emptiness check in `pasoEntrar`, and
        // passes once the list shows events again.
        var entrada = await Cuenta.IniciarSesionAsync(correo, clave, false);
        if (!entrada.Exito) return "no entra: " + entrada.Motivo;
        AvisarCuentaCambiada();
        ventana!.MostrarElAccesoDeMuestra();
        await System.Threading.Tasks.Task.Delay(2000);
        Pantallazo("17-tras-volver-a-entrar");
        return ventana.EventosEnLaLista > 0 ? null : "no se ven sus eventos";
    }

    // Lo que la prueba global comparte con sus pasos.
    public TorvoTec.App.Cabina.VentanaCabina? ventana;
    public TorvoTec.Core.Modelo.Evento? evento;
    public TorvoTec.Storage.RepositorioDeEventos? repositorio;
    public IFuenteDeCamara? camara;
    public string correo = "";
    public string clave = "";
    public string salida = "";
    /// <summary>
    /// Started when the object is created; `Paso` measures each step's duration as the difference
    /// of two readings.
    /// </summary>
    public Stopwatch reloj = Stopwatch.StartNew();
    public int bien;
    /// <summary>
    /// `bien` counts passed steps; `fallos` holds one "name: error" entry per failure.
    /// </summary>
    public List<string> fallos = new();

    /// <summary>El último fotograma de la vista en vivo y cuántos han llegado.</summary>
    public byte[]? ultimoFotograma;
    /// <summary>
    /// `Interlocked` keeps frame increments from being lost if frames arrive on more than one
    /// thread.
    /// </summary>
    public int fotogramas;

    internal void AlRecibirFotograma(byte[] fotograma)
    {
        ultimoFotograma = fotograma;
        Interlocked.Increment(ref fotogramas);
    }

    /// <summary>Hace un paso y lo anota; si falla, guarda la ventana para verlo sin repetir la prueba.</summary>
    internal async System.Threading.Tasks.Task Paso(string nombre, System.Func<System.Threading.Tasks.Task<string?>> paso)
    {
        // A thrown exception becomes the step's error text, so later steps still run. A failure
        // also saves a screenshot numbered by the failure count, for example g-fallo-2.png for the
        // second one.
        var desde = reloj.Elapsed;
        string? error;
        try { error = await paso(); }
        catch (Exception ex) { error = $"excepción {ex.GetType().Name}: {ex.Message}"; }
        var ms = (long)(reloj.Elapsed - desde).TotalMilliseconds;
        if (error is null)
        {
            bien++;
            Anotar($"  OK    {nombre}  [{ms} ms]");
            return;
        }
        fallos.Add(nombre + ": " + error);
        Anotar($"  FALLO {nombre}  [{ms} ms]: {error}");
        Pantallazo("fallo-" + fallos.Count);
    }

    internal void Anotar(string linea) => Console.WriteLine(linea);

    /// <summary>La ventana tal cual, como g-NOMBRE.png junto a la captura.</summary>
    internal void Pantallazo(string nombre) => App.Guardar(ventana!, Path.Combine(salida, "g-" + nombre + ".png"));

    /// <summary>Los fotogramas por segundo de la vista en vivo, contados durante tres segundos.</summary>
    internal async System.Threading.Tasks.Task<double> MedirFpsAsync()
    {
        // Divides the frames counted by the time that actually elapsed rather than by exactly 3 s.
        // For example, 30 frames in 3.02 s gives 9.9 fps.
        var antes = fotogramas;
        var medida = Stopwatch.StartNew();
        await System.Threading.Tasks.Task.Delay(3000);
        return (fotogramas - antes) / medida.Elapsed.TotalSeconds;
    }

    /// <summary>El color medio de una imagen del disco (rojo, verde, azul); sin imagen, negro.</summary>
    internal (double R, double G, double B) ColorMedio(string? ruta)
    {
        // A null path or an undecodable file yields (0, 0, 0). Otherwise the image is sampled once
        // per 4×4 block, for example 300×200 = 60000 samples for a 1200×800 image.
        using var imagen = ruta is null ? null : SkiaSharp.SKBitmap.Decode(ruta);
        if (imagen is null) return (0, 0, 0);
        double r = 0, g = 0, b = 0;
        int puntos = 0;
        for (var y = 0; y < imagen.Height; y += 4)
            for (var x = 0; x < imagen.Width; x += 4)
            {
                var color = imagen.GetPixel(x, y);
                r += color.Red; g += color.Green; b += color.Blue; puntos++;
            }
        return puntos == 0 ? (0, 0, 0) : (r / puntos, g / puntos, b / puntos);
    }

    /// <summary>El color medio del centro de un fotograma, en hexadecimal: el del telón que hay detrás.</summary>
    internal static string MuestreoDeColorPrueba(SkiaSharp.SKBitmap cuadro)
    {
        long rojo = 0, verde = 0, azul = 0, puntos = 0;
        // Averages the middle fifth of the frame in each direction using integer bounds. For
        // example, 1920×1080 covers x 768–1151 and y 432–647. Each average is formatted as two hex
        // digits, so (34, 177, 76) becomes "#22B14C". A frame too small to give any sample falls
        // back to the fixed "#00FF00".
        for (var y = cuadro.Height * 2 / 5; y < cuadro.Height * 3 / 5; y++)
            for (var x = cuadro.Width * 2 / 5; x < cuadro.Width * 3 / 5; x++)
            {
                var color = cuadro.GetPixel(x, y);
                rojo += color.Red; verde += color.Green; azul += color.Blue; puntos++;
            }
        return puntos == 0 ? "#00FF00" : $"#{rojo / puntos:X2}{verde / puntos:X2}{azul / puntos:X2}";
    }
    }
    private sealed class PaginaDeEvento { public string pagina; public App.PruebaGlobal pruebas;
    /// <summary>
    /// Opens the named event configuration page, waits 1.5 s and saves "04-evento-" plus the page
    /// name. It always passes.
    /// </summary>
    internal async System.Threading.Tasks.Task<string?> mostrar()
    {
        pruebas.ventana.MostrarConfiguracion(pagina);
        await System.Threading.Tasks.Task.Delay(1500);
        pruebas.Pantallazo("04-evento-" + pagina);
        return null;
    }
    }
    private sealed class SeccionGeneral { public string seccion; public App.PruebaGlobal pruebas;
    internal async System.Threading.Tasks.Task<string?> mostrar()
    {
        pruebas.ventana.AbrirAjustesGenerales(seccion);
        // The "cuenta" section gets 4 s before the screenshot; every other section gets 1.5 s.
        await System.Threading.Tasks.Task.Delay(seccion == "cuenta" ? 4000 : 1500);
        pruebas.Pantallazo("05-general-" + seccion);
        return null;
    }
    }
    /// <summary>
    /// Holds the print progress reports, the template store and the shared test. Every access to
    /// `progreso` locks the list, because reports are added by `anotar` while `imprimir` reads and
    /// clears it.
    /// </summary>
    private sealed class SeguimientoDeLaPruebaDeImpresion { public System.Collections.Generic.List<TorvoTec.App.Cabina.ProgresoDeImpresion> progreso; public TorvoTec.Storage.RepositorioDePlantillas plantillas; public App.PruebaGlobal pruebas;
    internal void anotar(TorvoTec.App.Cabina.ProgresoDeImpresion p)
    {
        lock (progreso) progreso.Add(p);
    }
    }
    private sealed class ImpresionDePlantilla { public string id; public App.SeguimientoDeLaPruebaDeImpresion impresion;
    internal async System.Threading.Tasks.Task<string?> imprimir()
    {
        // A missing template ends the step before the event is touched.
        var plantilla = impresion.plantillas!.Buscar(id);
        if (plantilla is null) return $"no existe la plantilla {id}";
        // Makes the template active with automatic printing, saves the event and loads it into the
        // window, so the next photo session prints.
        impresion.pruebas.evento!.PlantillaActiva = id; impresion.pruebas.evento.Impresion.ImprimirAutomaticamente = true;
        impresion.pruebas.repositorio!.Guardar(impresion.pruebas.evento);
        impresion.pruebas.ventana!.CargarEvento(impresion.pruebas.evento, plantilla, false);
        await System.Threading.Tasks.Task.Delay(2000);
        // Cleared after loading and right before the session, so only this session's reports are
        // judged.
        lock (impresion.progreso) impresion.progreso.Clear();
        var reloj = Stopwatch.StartNew();
        var error = await impresion.pruebas.hacerSesion(ModoCaptura.Foto, "13c-impresion-" + id, null);
        if (error is not null) return error;
        // La impresión es un trabajo de fondo y llega un poco después de cerrarse la sesión.
        ProgresoDeImpresion? ultimo = null;
        // Polls for up to 150, the limit the final message states in seconds. It stops when the
        // latest report is a failure, carries a non-empty incident, or reaches the `Listo` stage.
        await App.Hasta(() =>
        {
            lock (impresion.progreso) ultimo = impresion.progreso.LastOrDefault();
            return ultimo is { Tipo: TipoDeProgreso.Fallo } or { Incidencia.Length: > 0 } or { Etapa: EtapaDelTrabajo.Listo };
        }, 150);
        string[] etapas;
        // Each report is listed by its stage name when it is a stage report, otherwise by its
        // type, joined with arrows in arrival order.
        lock (impresion.progreso) etapas = impresion.progreso.Select(p => p.Tipo == TipoDeProgreso.Etapa ? p.Etapa.ToString() : p.Tipo.ToString()).ToArray();
        impresion.pruebas.Anotar($"      etapas: {string.Join(" → ", etapas)} ({reloj.Elapsed.TotalSeconds:0} s desde el inicio de la sesión)");
        // Results are checked in this order: no report, incident text, send failure, then whether
        // the last stage is `Listo`.
        if (ultimo is null) return "la impresión no empezó";
        if (ultimo.Incidencia is { Length: > 0 } incidencia) return "la impresora avisa: " + incidencia;
        if (ultimo.Tipo == TipoDeProgreso.Fallo) return "el envío falló (ver registro.log, «impresion»)";
        return ultimo.Etapa == EtapaDelTrabajo.Listo ? null : $"se quedó en «{ultimo.Etapa}» tras 150 s";
    }
    }
    private sealed partial class PruebaDeCuenta { public System.Diagnostics.Stopwatch reloj; public TorvoTec.App.Cabina.VentanaCabina ventana; public string salida;
    /// <summary>
    /// Independent of the shared test: its own counters, failure list, window and stores, set from
    /// outside before the steps run.
    /// </summary>
    public int bien; public System.Collections.Generic.List<string> fallos; public TorvoTec.Storage.RepositorioDeEventos repositorio;
    public TorvoTec.Storage.RepositorioDePlantillas plantillas; public string correo; public string clave; public TorvoTec.Core.Modelo.Evento evento; public string fichero;

    internal void escribir(string texto)
    {
        // Every line starts with CUENTA and the minutes and seconds of `reloj`.
        Console.WriteLine($"CUENTA [{reloj.Elapsed:mm\\:ss}] {texto}");
    }

    internal void pintar(string nombre)
    {
        // Account screenshots use the "c-" prefix so they sit apart from the "g-" ones.
        App.Guardar(ventana, Path.Combine(salida, "c-" + nombre + ".png"));
    }

    /// <summary>
    /// Like `Paso` but without timing or a failure screenshot; an exception is recorded as a
    /// failure.
    /// </summary>
    internal async System.Threading.Tasks.Task probar(string nombre, System.Func<System.Threading.Tasks.Task<string?>> paso)
    {
        try
        {
            var error = await paso();
            if (error == null)
            {
                bien++;
                escribir("OK    " + nombre);
                return;
            }
            fallos.Add(nombre + ": " + error);
            escribir("FALLO " + nombre + ": " + error);
        }
        catch (Exception ex)
        {
            fallos.Add($"{nombre}: excepción {ex.GetType().Name}: {ex.Message}");
            escribir($"FALLO {nombre}: excepción {ex.GetType().Name}: {ex.Message}");
        }
    }

    internal async System.Threading.Tasks.Task avisarYEsperar(int ms = 1200)
    {
        // Notifies the account change, re-shows access and waits 1.2 s by default so the window
        // can update before it is inspected.
        AvisarCuentaCambiada();
        ventana.MostrarElAccesoDeMuestra();
        await System.Threading.Tasks.Task.Delay(ms);
    }

    internal async System.Threading.Tasks.Task<string?> pasoSinSesion()
    {
        await Cuenta.CerrarSesionAsync();
        await avisarYEsperar();
        pintar("01-sin-sesion");
        if (!ventana.AccesoALaVista) return "no sale el acceso";
        // The layers under the access screen must be disabled too, not just covered, so the
        // keyboard cannot reach them.
        if (ventana.Eventos.IsEnabled || ventana.Raiz.IsEnabled || ventana.Configuracion.IsEnabled)
            return "lo de debajo sigue habilitado (teclado)";
        if (ventana.EventosEnLaLista != 0) return $"se ven {ventana.EventosEnLaLista} eventos";
        if (repositorio.Listar().Count != 0) return "el repositorio lista eventos sin cuenta";
        if (plantillas.Listar().Count != 0) return "el repositorio lista plantillas sin cuenta";
        // Creating an event without a session must throw `InvalidOperationException`. Any other
        // exception type reaches `probar` as a failure.
        try
        {
            repositorio.Crear("Colado sin sesión");
            return "se pudo crear un evento sin sesión";
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    internal async System.Threading.Tasks.Task<string?> pasoClaveEquivocada()
    {
        if (string.IsNullOrEmpty(correo)) return "faltan las variables de entorno de la cuenta";
        // Appends 6 random hex characters from a new Guid so the password is always wrong.
        var resultado = await Cuenta.IniciarSesionAsync(correo, "contrasena-equivocada-" + Guid.NewGuid().ToString("N").Substring(0, 6), false);
        await avisarYEsperar();
        escribir("      motivo: " + resultado.Motivo);
        if (resultado.Exito) return "entró con una contraseña equivocada";
        // Passes only if the access screen stays visible and no account id is set.
        return ventana.AccesoALaVista && App.IdDeLaCuenta() == null ? null : "el acceso desapareció";
    }
    }
}
