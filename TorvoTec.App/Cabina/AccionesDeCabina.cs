using System.Diagnostics;
using SkiaSharp;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Idiomas;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Core.Modelo;
using TorvoTec.Core.Sesiones;
using TorvoTec.Imaging;
using TorvoTec.Media;
using TorvoTec.Media.Stickers;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App.Cabina;

/// Las acciones de una sesión de las que se ocupa la propia cabina.
/// <summary>
/// El archivar es la parte de la sesión que NO es la cabina: que la composición salga
/// del modo que esté programado, el GIF aparte, eso vive en <see cref="Motor.Sesion"/>.
/// Todo lo de aquí —pedir a la cámara, componer, imprimir— es lo que la cabina respondía
/// sola antes de existir el motor (<c>Cabina.PedirFoto</c>, <c>GrabarClip</c>,
/// <c>Componer</c>, <c>Imprimir</c>).
/// <para>
/// Vive en el shell porque son los aparatos del local los que hablan: la cámara
/// (<see cref="IFuenteDeCamara"/>), la impresora y la PixCut (<see cref="ImpresionDirecta"/>)
/// y el grabador de vídeo (<see cref="GrabadorDeVistaEnVivo"/>). Trasladarla al
/// <c>TorvoTec.Core</c> —que sin esto no arranca sin Windows— haría falta llevarse
/// también la cámara y la impresora, que son plataforma, no negocio.
/// </para>
/// </summary>
public sealed class AccionesDeCabina : IAccionesDeSesion
{
    public AccionesDeCabina(Evento evento, Plantilla plantilla, IFuenteDeCamara camara,
        EstructuraDeCarpetas carpetas, int numeroDeSesion,
        ExportacionEnTiempoReal exportacion)
    {
        _evento = evento;
        _plantilla = plantilla;
        _camara = camara;
        _carpetas = carpetas;
        _numeroDeSesion = numeroDeSesion;
        _exportador = new ExportadorEnTiempoReal(exportacion,
            RepositorioDeEventos.NombreDeCarpetaSeguro(_evento.Nombre));
        _nombreDeSesion = EstructuraDeCarpetas.NombreDeSesion(DateTimeOffset.Now, _numeroDeSesion);
        Inicio = DateTimeOffset.Now;
        _cuenta = App.Cuenta;
        _modosPro = App.ModosPro;
        // Los clips llevan la misma marca que las tiras: el gratis los hace en la
        // misma cuenta de ese día que los montajes. En PRO no hay marca (`null`).
        _marcaDeLosClips = App.EsPro ? null : App.Cuenta.AplicarMarcaDeAgua;
        _fotosDeLaSesion = new List<string>();
        _posesPorFoto = new Dictionary<int, IReadOnlyList<byte[]>>();
    }

    private Evento _evento;
    private Plantilla _plantilla;
    private IFuenteDeCamara _camara;
    private EstructuraDeCarpetas _carpetas;
    private int _numeroDeSesion;

    private readonly ExportadorEnTiempoReal _exportador;
    private readonly string _nombreDeSesion;

    /// <summary>La cuenta del local: <c>null</c> en PRO, donde no hay nada que dar.</summary>
    private readonly ServicioDeCuenta? _cuenta;

    /// <summary>
    /// Si la edición tiene algún modo PRO, congelado al montar el local. Pedir el
    /// rollo y guardarlo lo miran las cabinas; un vídeo corto lo pide siempre el
    /// modo (va con la licencia).
    /// </summary>
    private readonly bool _modosPro;

    /// <summary>
    /// La marca de agua del gratis, que va a los clips y a las animaciones. <c>null</c> en
    /// PRO.
    /// </summary>
    private readonly Action<SkiaSharp.SKBitmap>? _marcaDeLosClips;

    /// <summary>Todas las fotos hechas en esta sesión, en orden.</summary>
    private List<string> _fotosDeLaSesion;

    /// <summary>
    /// La reparación de los efectos IA de una sesión, dueña del veredicto de cada foto.
    /// </summary>
    private AiEffectSession? _aiEffect;

    public DateTimeOffset Inicio { get; }

    public ModoCaptura Modo { get; set; }

    public ResultadoDeImpresion? Resultado { get; private set; }

    /// <summary>El nombre de la sesión, el que llevan sus ficheros.</summary>
    public string NombreDeSesion => _nombreDeSesion;

    /// <summary>Sepa lo que la cabina no vio: si se tumbó la sesión o se volteó una foto.</summary>
    public event Action<string>? Problema;

    /// <summary>
    /// El último aviso EXPLICADO de la sesión. La portada lo enseña en su bombilla al
    /// abrirse: la foto se voltea y se perdona, y el aviso ya no caía en el
    /// visor que el cliente mira. Es el mismo texto del registro, que es la fuente.
    /// </summary>
    public string? UltimoProblema { get; private set; }

    private void Avisar(string texto)
    {
        // Every notice shown to the user goes through here: UltimoProblema keeps the latest, the
        // disk log keeps all of them, and Problema carries each one to listeners.
        UltimoProblema = texto;
        RegistroEnDisco.Anotar("cabina", texto);
        Problema?.Invoke(texto);
    }

    public IReadOnlyList<string> FotosDeLaSesion => _fotosDeLaSesion;

    /// <summary>Engancha, si lo hay, el aviso del exportador en tiempo real.</summary>
    public void EscucharAlExportador()
    {
        // Each call adds another handler, so calling it twice would log and raise every exporter
        // notice twice. These notices do not touch UltimoProblema.
        _exportador.Problema += texto =>
        {
            RegistroEnDisco.Anotar("cabina", texto);
            Problema?.Invoke(texto);
        };
    }

    /// <summary>
    /// Salta cuando el grabador empieza a grabar, con la duración del clip.
    /// </summary>
    public event Action<GrabadorDeVistaEnVivo, TimeSpan>? GrabacionEmpezada;
    public event Action? GrabacionTerminada;

    // ============================================================
    //  Reducir para tratar
    // ============================================================

    /// <summary>
    /// Hace de la original la copia que se TRATA —la del tamaño que hay que imprimir—
    /// y devuelve su ruta.
    /// <para>
    /// Para TRATAR la foto sola: el GIF, la pose y lo del exportador se nutren de la
    /// original, entera y sin tocar.
    /// </para>
    /// </summary>
    private string ReducirParaTratar(string ruta, int indice)
    {
        var (necesitaAncho, necesitaAlto) = HuecoMasGrande(indice);

        var deTrabajo = ReduccionDeFoto.AplicarAFichero(
            ruta, _carpetas.RutaDeTrabajo(_nombreDeSesion, indice), necesitaAncho, necesitaAlto);
        // A different path means a reduced copy was written. The same path means the photo is used
        // as it is. Every step in this chain tells changed from untouched by comparing paths this
        // way.
        if (deTrabajo != ruta)
            RegistroEnDisco.Anotar("cabina",
                $"Foto {indice} reducida para tratarla (el original queda intacto).");

        return deTrabajo;
    }

    /// <summary>
    /// El hueco más ancho y más alto al imprimir a un lado y a otro, de los que
    /// puede ocupar la foto en este montaje.
    ///
    /// La orientación de la foto pide el hueco que la contiene, no el mayor y no el
    /// que está girado como ella: un hueco girado de lado respecto a la vista en vivo
    /// cuenta con el ancho y el alto cambiados. Si la foto no tiene hueco propio,
    /// cuentan todos los huecos del montaje.
    /// </summary>
    private (double Ancho, double Alto) HuecoMasGrande(int indice)
    {
        // Any angle is first folded into 0–180, so negative values work too. For example, −90
        // becomes 90 and 270 becomes 90, and both count as sideways. An angle of 45 or 135 lands
        // exactly 45 away from 90, and the test is strictly below 45, so neither counts as
        // sideways.
        static bool DeLado(double grados)
            => Math.Abs((grados % 180 + 180) % 180 - 90) < 45;

        var huecos = _plantilla.Capas.OfType<CapaFoto>().ToList();
        var deLaFoto = huecos
            .Where(h => _plantilla.FotoDelHueco(h.Indice) == indice)
            .ToList();

        var vista = DeLado(_evento.Pantallas.Captura.RotacionVistaEnVivo);

        var (ancho, alto) = (0d, 0d);
        // If no hole is tied to this photo, every photo hole of the template counts. If the
        // template has no photo holes at all, the result stays (0, 0).
        foreach (var capa in deLaFoto.Count > 0 ? deLaFoto : huecos)
        {
            // A hole that is sideways when the live view is not, or the other way round, is
            // measured with width and height swapped. For example, a 600×400 hole at 90° with an
            // unrotated live view counts as 400×600, which is the shape the photo itself has to
            // fill.
            var (dadoAncho, dadoAlto) = DeLado(capa.RotacionGrados) == vista
                ? (capa.Ancho, capa.Alto)
                : (capa.Alto, capa.Ancho);
            ancho = Math.Max(ancho, dadoAncho);
            alto = Math.Max(alto, dadoAlto);
        }
        return (ancho, alto);
    }

    /// <summary>
    /// Voltea la foto para que salga como se vio, si la configuración lo pide
    /// ("Voltear la foto igual que la vista en vivo en espejo").
    ///
    /// Si el volteo falla, la sesión sigue con la original y queda anotado.
    /// </summary>
    private string AplicarElEspejo(string ruta, int indice)
    {
        if (!_evento.Pantallas.Captura.CapturaEnEspejo)
            return ruta;

        var destino = _carpetas.RutaEnEspejo(_nombreDeSesion, indice);
        var volteada = EspejoDeFoto.AplicarAFichero(ruta, destino,
            motivo => Avisar(Textos.T("Cab_NoSeVolteoLaFoto", indice, motivo)));
        if (volteada != ruta)
            RegistroEnDisco.Anotar("cabina", $"Foto {indice} volteada para que coincida con la vista en vivo en espejo.");
        return volteada;
    }

    /// <summary>
    /// Gira la foto lo que pide el montaje de la cámara, el mismo giro que lleva la
    /// vista en vivo, para que la foto del impreso coincida con lo que se vio en
    /// cabina. Sólo se aplican cuartos de vuelta (90/180/270); otro valor deja
    /// la foto intacta y se anota.
    /// </summary>
    private string AplicarLaRotacionDeMontaje(string ruta, int indice)
    {
        var grados = _evento.Pantallas.Captura.RotacionVistaEnVivo;
        // Zero means no turn: nothing is written and nothing is logged.
        if (grados == 0)
            return ruta;

        var destino = _carpetas.RutaRotada(_nombreDeSesion, indice);
        var aplicada = RotacionDeFoto.AplicarAFichero(ruta, destino, grados,
            motivo => Avisar(Textos.T("Cab_NoSeGiroLaFoto", indice, motivo)));

        // This is logged either way. A returned path equal to the input means the turn was not
        // applied.
        RegistroEnDisco.Anotar("cabina", aplicada != ruta
            ? $"Foto {indice} girada {grados}° para corregir el montaje de la cámara."
            : $"Foto {indice}: giro de {grados}° configurado pero no aplicable (sólo 90/180/270).");
        return aplicada;
    }

    /// <summary>
    /// Recorta la pantalla verde y mete un fondo si la pantalla verde va activa
    /// y el fondo existe en disco. Si algo falla —o si la sesión no tiene fondo—,
    /// la foto sale sin tratar y se anota en el registro para que quede constancia.
    /// </summary>
    private string AplicarLaPantallaVerde(string ruta, int indice)
    {
        var fondo = _evento.Efectos.PantallaVerde;

        if (fondo.FaltaElFondo)
            Avisar(Textos.T("Cab_VerdeSinFondo", Textos.T("Cab_NingunoConfigurado")));

        if (!fondo.Configurado)
            return ruta;

        var rutaDelFondo = fondo.Fondo;
        // A configured background that is missing on disk leaves the photo untreated, and the
        // notice names the path that was looked for.
        if (rutaDelFondo is null || !File.Exists(rutaDelFondo))
        {
            Avisar(Textos.T("Cab_VerdeSinFondo", rutaDelFondo ?? Textos.T("Cab_NingunoConfigurado")));
            return ruta;
        }

        var destino = _carpetas.RutaConFondo(_nombreDeSesion, indice);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        // Si la foto sale intacta y la clave ya explicó por qué, no se avisa dos veces.
        var falto = false;
        // falto records that the key already raised its own notice. Only when the key stayed
        // silent does the generic not-applied notice follow.
        var resultado = ClaveDeColor.AplicarAFichero(ruta, rutaDelFondo, destino,
            fondo.Ajustes, fondo.Encaje, fondo.Superposicion,
            // Cada aviso de la clave lo guarda la cabina para dárselo al cliente.
            // `Avisar` los anota en el registro.
            aviso => { falto = true; Avisar(aviso); });

        if (resultado == ruta)
        {
            if (!falto)
                Avisar(Textos.T("Cab_VerdeNoAplicado", indice));

            return ruta;
        }

        RegistroEnDisco.Anotar("cabina",
            $"Pantalla verde aplicada a la foto {indice} con el fondo {Path.GetFileName(rutaDelFondo)}");
        // Only a photo that really got a new background is exported as treated. The effects step
        // after this one exports nothing itself.
        Entregado(resultado, TipoDeMaterial.Tratada);
        return resultado;
    }

    // ==================================================================
    //  Y EL CINTURÓN, ARRIBA DEL MOTOR
    // ==================================================================

    /// <summary>
    /// El cinturón de la cadena de tratamiento, <i>arriba del motor</i>.
    /// <para>
    /// Los extras que <i>decoran</i> la foto (reducción, espejo, giro, pantalla verde,
    /// efectos) van por aquí: si uno lanza, la foto sale <i>sin ese detalle</i> y la
    /// sesión NO se tumba. La foto de la cámara está en el disco antes: no se pierde
    /// la del visitante.
    /// </para>
    /// La cancelación no se traga: sigue su camino.
    /// </summary>
    private string SinTumbarLaSesion(string anterior, int indice, Func<string> paso)
    {
        // Only the step's own exceptions are absorbed, and the previous path comes back. The next
        // step then works on the last image that was produced.
        try { return paso(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistroEnDisco.Anotar("cabina",
                $"Un extra de la foto {indice} falló y se sigue sin él: {ex.GetType().Name}: {ex.Message}");
            Avisar(Textos.T("Cab_ExtraNoAplicado", indice, ex.Message));
            return anterior;
        }
    }

    /// <summary>
    /// Aplica los efectos de retoque a la foto tratada, si el evento los lleva
    /// activos. Va la última en la cadena de tratamiento.
    /// </summary>
    private string AplicarLosEfectos(string ruta, int indice)
    {
        var efectos = _evento.Efectos;
        if (!Retoque.HayAlgoQueHacer(efectos))
            return ruta;

        var destino = _carpetas.RutaConEfectos(_nombreDeSesion, indice);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        // Retoque gets Avisar directly, so its notices also update UltimoProblema.
        var resultado = Retoque.AplicarAFichero(ruta, destino, efectos, Avisar);
        if (resultado == ruta)
            return ruta;

        RegistroEnDisco.Anotar("cabina",
            $"Efectos aplicados a la foto {indice}: {Path.GetFileName(resultado)}");
        return resultado;
    }

    /// <summary>Entrega el material al exportador en tiempo real.</summary>
    private void Entregado(string ruta, TipoDeMaterial tipo)
        => _exportador.Exportar(ruta, tipo);

    /// <summary>Salta en el flujo de la sesión cuando una foto ya está recibida.</summary>
    public event Action? FotoRecibida;

    public async Task<string?> CapturarFotoAsync(int indice, CancellationToken ct)
    {
        // The pose is cut before the camera is asked, so its frames are the ones leading up to
        // this shot. The buffer then starts empty for the next shot.
        GuardarLaPoseDeLaFoto(indice);

        RegistroEnDisco.Anotar("cabina", $"Pidiendo la foto {indice} a la cámara...");

        // Carpeta propia: un rollo con parches lleva dos `IMG_`, y que uno pise al
        // otro borraría una foto de otra de las que están en la vía.
        var destino = _carpetas.RutaOriginalLibre(_nombreDeSesion, indice);
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        try
        {
            var ruta = await _camara.CapturarAsync(destino, ct);

            RegistroEnDisco.Anotar("cabina", ruta is null
                ? $"La foto {indice} no ha llegado."
                : $"Foto {indice} recibida: {ruta}");

            // A null path means the camera delivered nothing. FotoRecibida is not raised and no
            // treatment runs.
            if (ruta is null)
                return null;

            // Antes de tratarla: en cuanto está en el disco ya se sabe que se tomó. Los
            // tratamientos son lo más lento de la cadena y no tenían por qué atrasar
            // al contador.
            FotoRecibida?.Invoke();

            // Tratamiento fuera del hilo de la UI: reducción, espejo, rotación, pantalla verde y efectos
            return await Task.Run(() =>
            {
                // The camera file goes to the real-time exporter before any treatment, so a
                // failure in the chain below never costs the exported original.
                Entregado(ruta, TipoDeMaterial.ParaElCliente);

                var cronometro = Stopwatch.StartNew();

                // Cada extra va con su red: uno que lanza NO tumba la sesión.
                var deTrabajo = SinTumbarLaSesion(ruta, indice,
                    () => ReducirParaTratar(ruta, indice));

                // Each step takes the previous step's output and, if it throws, hands that same
                // input on. A failing step is therefore skipped, and the order stays: reduce,
                // mirror, rotate, green screen, effects.
                var enSentido = SinTumbarLaSesion(deTrabajo, indice,
                    () => AplicarElEspejo(deTrabajo, indice));

                // La rotación que pide el montaje, antes de la pantalla verde.
                var girada = SinTumbarLaSesion(enSentido, indice,
                    () => AplicarLaRotacionDeMontaje(enSentido, indice));

                // En el modo de foto con IA la foto no pasa por la pantalla verde ni
                // por los efectos: de ella se encarga el estilo IA de la sesión.
                var conFondo = Modo == ModoCaptura.AiPhoto ? girada
                    : SinTumbarLaSesion(girada, indice, () => AplicarLaPantallaVerde(girada, indice));
                // In AiPhoto mode both green screen and effects are bypassed. The rotated path
                // passes through untouched, and the AI effect later works from it.
                var ruta2 = Modo == ModoCaptura.AiPhoto ? conFondo
                    : SinTumbarLaSesion(conFondo, indice, () => AplicarLosEfectos(conFondo, indice));

                RegistroEnDisco.Anotar("cabina",
                    $"Foto {indice} tratada en {cronometro.ElapsedMilliseconds} ms.");

                return ruta2;
            }, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only disk and permission errors end here. A cancellation is not caught and reaches
            // the caller, whether it comes before the treatment starts or from the camera call.
            Avisar(Textos.T("Cab_NoGuardaFoto", indice, ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Graba un clip desde la vista en vivo: el grabador une los fotogramas que
    /// llegan mientras dura el vídeo.
    /// <para>
    /// El vídeo se entrega al exportador en tiempo real tal como sale del grabador;
    /// el tratamiento de fotos no le aplica.
    /// </para>
    /// </summary>
    public async Task<string?> GrabarAsync(ModoCaptura modo, int indice, CancellationToken ct)
    {
        // A setting of zero or less is raised to a one-second clip.
        var segundos = modo == ModoCaptura.Boomerang
            ? Math.Max(1, _evento.Captura.Boomerang.SegundosDeGrabacion)
            : Math.Max(1, _evento.Captura.Video.SegundosPorClip);

        // Boomerang graba el mp4 en la carpeta de las animaciones; el resto, en la
        // de los vídeos.
        var destino = modo == ModoCaptura.Boomerang
            ? _carpetas.RutaAnimacion($"{_nombreDeSesion}_{indice}", "mp4")
            : _carpetas.RutaVideo($"{_nombreDeSesion}_{indice}");
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);

        RegistroEnDisco.Anotar("cabina", $"Grabando {segundos} s en modo {modo} (clip {indice})...");

        // The live view is started first, and then one frame is awaited, so the recording window
        // never opens on an empty feed.
        await _camara.IniciarVistaEnVivoAsync();

        // Grabar antes de que llegue el primer fotograma cogía una ventana sin
        // fotogramas y el clip salía vacío.
        if (!await HayFotogramaDeVistaEnVivoAsync(ct))
        {
            Avisar(Textos.T("Cab_NoGraba", Textos.T("Cab_SinCamara")));
            return null;
        }

        // El clip sale como la foto: la pantalla verde y los efectos se aplican a
        // cada fotograma.
        var pantallaVerde = _evento.Efectos.PantallaVerde;
        var fondoDeLaSesion = pantallaVerde.Configurado ? pantallaVerde.Fondo : null;
        using var procesado = new ProcesadoDeGrabacion(_evento,
            _evento.Efectos, pantallaVerde, fondoDeLaSesion,
            pantallaVerde.Superposicion);

        GrabadorDeVistaEnVivo? grabador = null;

        // Por aquí van los fotogramas y no por `CapturarVistaEnVivoAsync`: eso captura
        // de uno en uno —sondea, PIDE y ESPERA— y ataba el cartel a ~5 fps y la
        // pantalla verde a su ritmo (vídeo con huecos). El
        // grabador une sólo lo que llega y sigue al ritmo de la cámara.
        void AlFotograma(byte[] jpeg) => procesado.Encolar(grabador!, jpeg);

        try
        {
            grabador = new GrabadorDeVistaEnVivo();
            _camara.FotogramaRecibido += AlFotograma;

            // La cuenta atrás sale del cartel, que sólo arranca cuando el vídeo se
            // está grabando de verdad.
            GrabacionEmpezada?.Invoke(grabador, TimeSpan.FromSeconds(segundos));

            var cronometro = Stopwatch.StartNew();
            var (ruta, motivo) = await grabador.GrabarAsync(
                TimeSpan.FromSeconds(segundos), destino, modo, _evento.Captura, ct,
                marcaDeAgua: _marcaDeLosClips);

            if (ruta is null)
            {
                Avisar(Textos.T("Cab_NoGraba", motivo));
                return null;
            }

            RegistroEnDisco.Anotar("cabina",
                $"Clip {indice} grabado: {grabador.Grabado.TotalSeconds:0.0} s, " +
                $"{grabador.UltimoRecuento} fotogramas, " +
                // Un clip de 4 s que tarda 36 s en llegar no se nota desde la pantalla
                // de espera: por eso el registro apunta los dos tiempos por separado.
                $"{cronometro.Elapsed.TotalSeconds:0.0} s de toma y montaje, " +
                $"procesado {procesado.Procesados}/{procesado.Descartados} descartados/" +
                $"{procesado.Fallidos} fallidos: {ruta}");

            // El exportador en tiempo real: vídeo sin tratar, como toma.
            Entregado(ruta, modo == ModoCaptura.Boomerang
                ? TipoDeMaterial.Animation : TipoDeMaterial.Video);

            // La portada del clip. Que falle no tumba el vídeo, que ya está en la carpeta.
            try
            {
                await new PortadaDeVideo().CrearAsync(
                    ruta, Path.ChangeExtension(ruta, ".jpg"), ct);
            }
            catch (Exception ex) when
                (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                RegistroEnDisco.Anotar("cabina",
                    $"No se pudo generar la portada del clip {indice}: {ex.Message}");
            }

            return ruta;
        }
        finally
        {
            // This runs on success, failure and cancellation alike. GrabacionTerminada is raised
            // only once recording was reached; the no-frame return above sits outside this try and
            // raises nothing.
            _camara.FotogramaRecibido -= AlFotograma;
            GrabacionTerminada?.Invoke();
        }
    }

    /// <summary>
    /// Si en un plazo corto llega un fotograma de la vista en vivo. La lista puede
    /// acabar vacía aun con todo el cable puesto; grabar de
    /// verdad es darle tiempo antes de empezar el reloj.
    /// </summary>
    private async Task<bool> HayFotogramaDeVistaEnVivoAsync(CancellationToken ct)
    {
        // Continuations run asynchronously, so the waiting code never resumes inside TrySetResult
        // on the thread that raised the camera event.
        var llego = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void AlLlegar(byte[] _) => llego.TrySetResult();

        _camara.FotogramaRecibido += AlLlegar;
        try
        {
            // Desde la caída del EDSDK, la vista en vivo puede tardar casi seis segundos
            // en volver a hablar.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            using var combinado = CancellationTokenSource.CreateLinkedTokenSource(ct, limite.Token);
            await llego.Task.WaitAsync(combinado.Token);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        finally
        {
            // The handler is removed on every exit: a frame arrived, the limit ran out, or the
            // caller cancelled.
            _camara.FotogramaRecibido -= AlLlegar;
        }
    }

    /// <summary>
    /// Procesa las fotos de la sesión al terminar: primero el efecto IA de la sesión
    /// y luego los productos del modo (tira y animación, sticker o caricatura).
    /// </summary>
    public async Task ProcesarAsync(IReadOnlyList<string> fotos, CancellationToken ct)
    {
        // The list is replaced before the AI effect runs, so it keeps the photos as captured.
        // Replacements in ReponerFotoYRecomponerAsync index into this list.
        _fotosDeLaSesion = fotos.ToList();
        var conEfecto = await ApplyAiEffectAsync(fotos, ct);

        // Cada modo compone y entrega a su manera.
        await (Modo switch
        {
            ModoCaptura.Sticker => ProcesarStickerAsync(conEfecto, ct),
            ModoCaptura.Caricatura => ProcesarCaricaturaAsync(conEfecto, ct),
            _ => ProcesarInternoAsync(conEfecto, ct),
        });
    }

    /// <summary>Cambios de la hoja durante el trabajo largo.</summary>
    public event Action<string>? AvanceDeLaIa;

    /// <summary>
    /// Los trazos del dibujo de esta caricatura, los que recorre el stage del cliente.
    /// <see langword="null"/> si no se sacaron (o el modo no dibuja): entonces el cliente
    /// enseña la foto entera y el visitante no se entera de nada.
    /// </summary>
    public DibujoEnTrazos? TrazosDeLaCaricatura { get; private set; }

    /// <summary>Los nombres del último invitado de la sesión, o <c>null</c> si no los puso.</summary>
    public string? NombreDelInvitado { get; init; }

    /// <summary>El buenrollo escrito para el último invitado, o <c>null</c> si no lo puso.</summary>
    public string? MensajeDelInvitado { get; init; }

    private async Task ProcesarCaricaturaAsync(IReadOnlyList<string> fotos, CancellationToken ct)
    {
        // An empty list produces nothing and leaves Resultado as it was.
        if (fotos.Count == 0) return;

        // Sólo de esta sesión: dentro de la carpeta del MODO van varias sesiones
        // seguidas, y un recuento de ficheros contaba las anteriores también.
        var carpeta = Path.Combine(_carpetas.Prints, "Caricatures", _nombreDeSesion);
        Directory.CreateDirectory(carpeta);

        var modo = _evento.Captura.Caricatura;
        AvanceDeLaIa?.Invoke(Textos.T("Cab_Caricatura_Dibujando"));

        var cronometro = Stopwatch.StartNew();
        // El arranque del ayudante va en paralelo con la generación de la IA.
        var warmedUp = new AyudanteDeStickers().WarmUpAsync(ct);

        // Only the first photo is sent. The warm-up started just before runs while this call
        // waits.
        var (caricaturaAI, porque) = await GenerateWithAiAsync(
            fotos[0], AiGenerations.Caricature(modo), "ai_torvotec_caricature", ct).ConfigureAwait(false);

        if (caricaturaAI is null)
        {
            RegistroEnDisco.Anotar("caricatura", "La IA no devolvió la caricatura.");
            Avisar(Textos.T("Cab_Caricatura_NoGeneraMotivo", porque));
            return;
        }
        RegistroEnDisco.Anotar("caricatura", $"Caricatura «{modo.Estilo}» recibida en {cronometro.Elapsed.TotalSeconds:0.0} s.");

        // The warm-up is awaited only after a successful generation, right before the helper is
        // needed.
        await warmedUp.ConfigureAwait(false);

        var caricatura = Path.Combine(carpeta, EsJpeg(caricaturaAI) ? "caricatura.jpg" : "caricatura.png");
        await File.WriteAllBytesAsync(caricatura, caricaturaAI, ct).ConfigureAwait(false);

        // La caricatura sale con su pie: el título del modo, el nombre y el mensaje
        // del invitado.
        var conPie = Path.Combine(carpeta, "caricatura-con-pie.png");
        // If the footer cannot be composed, the plain caricature is used from here on.
        if (PieDeLaCaricatura.Componer(caricatura, conPie,
            modo.TituloDelPie,
            ModoCaricatura.Recortar(NombreDelInvitado, ModoCaricatura.LargoDelNombre),
            ModoCaricatura.Recortar(MensajeDelInvitado, ModoCaricatura.LargoDelMensaje)))
            caricatura = conPie;

        // After the ConfigureAwait(false) calls above, this method continues on a pool thread, so
        // AvanceDeLaIa can be raised off the UI thread.
        AvanceDeLaIa?.Invoke(Textos.T("Cab_Caricatura_Preparando"));
        // El dibujo por trazos. Si no sale, el cliente
        // enseña la foto entera y el visitante no se entera de nada.
        TrazosDeLaCaricatura = await new AyudanteDeStickers().TrazarAsync(caricatura,
            Path.Combine(carpeta, "trazos.json"), ct,
            motivo => RegistroEnDisco.Anotar("caricatura", "Sin trazos para dibujarla: " + motivo)).ConfigureAwait(false);

        try
        {
            Directory.CreateDirectory(_carpetas.Prints);
            Directory.CreateDirectory(_carpetas.PrintsThumb);

            // Lo que sale en Impresiones es la caricatura entera.
            var ruta1x = _carpetas.RutaImpresion1x(_nombreDeSesion);
            // Overwriting lets a recomposition of the same session replace the previous file.
            File.Copy(caricatura, ruta1x, overwrite: true);

            // La hoja de 10×15 con la caricatura y el logo, la que se reimprime
            // sin copia (<see cref="CaricatureSheet"/>).
            var hoja = Path.Combine(carpeta, "hoja-10x15.jpg");
            // The stored sheet is mounted at 1200×1800. Printing from the copy mounts a new sheet
            // to each printer's paper instead.
            MountCaricatureSheet(caricatura, hoja, _evento.Captura.LogoVigente, 1200, 1800);

            GuardarMiniatura(ruta1x, _carpetas.RutaMiniatura(_nombreDeSesion));
            // For a caricature the second slot holds the 10×15 sheet, not a second strip.
            Resultado = new ResultadoDeImpresion(ruta1x, hoja, _carpetas.RutaMiniatura(_nombreDeSesion));

            Entregado(ruta1x, TipoDeMaterial.Tira);
            RegistroEnDisco.Anotar("caricatura",
                $"Lista en {cronometro.Elapsed.TotalSeconds:0.0} s, {TrazosDeLaCaricatura?.Trazos.Count ?? 0} trazos: {ruta1x}");

            // El vídeo del dibujo de esta sesión: se
            // pinta aparte, en segundo plano, porque lleva sus veinte segundos y hay una
            // impresión esperando al otro lado de la pantalla.
            if (TrazosDeLaCaricatura is { } trazos)
                _ = CrearElVideoDelDibujoAsync(caricatura, trazos, ruta1x);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            RegistroEnDisco.Anotar("caricatura", "No se pudo dejar la caricatura en Impresiones: " + ex.Message);
            Avisar(Textos.T("Cab_Caricatura_NoGenera"));
            // On failure the session is left with nothing printable, so Imprimir reports it as not
            // composed.
            Resultado = null;
        }
    }

    /// <summary>
    /// El vídeo del dibujo, el que se ve al abrir el sobre.
    /// Va en segundo plano: veinte segundos de máquina que no tiene por qué atrasarle a
    /// la impresión, y un fallo suyo deja sin vídeo el sobre y nada más — la caricatura
    /// se imprime igual.
    /// </summary>
    private async Task CrearElVideoDelDibujoAsync(string caricatura, DibujoEnTrazos trazos, string portada)
    {
        var ruta = _carpetas.RutaAnimacion(_nombreDeSesion, "mp4");
        RutaMp4 = ruta;
        var cronometro = Stopwatch.StartNew();
        try
        {
            var motivo = await VideoDelDibujo.CrearAsync(caricatura, trazos, ruta).ConfigureAwait(false);
            if (motivo is not null)
                RegistroEnDisco.Anotar("caricatura", "Sin vídeo del dibujo: " + motivo);
            else
            {
                // La portada de la línea de tiempo del álbum, la misma que la tira.
                File.Copy(portada, Path.ChangeExtension(ruta, ".jpg"), overwrite: true);
                RegistroEnDisco.Anotar("caricatura",
                    $"Vídeo del dibujo listo en {cronometro.Elapsed.TotalSeconds:0.0} s: {ruta}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            RegistroEnDisco.Anotar("caricatura", "Sin vídeo del dibujo: " + ex.Message);
        }
    }

    /// <summary>
    /// Monta la hoja de la caricatura: la imagen centrada sobre blanco y, al pie, el
    /// logo del evento o, si no lo hay o no se puede dibujar, la dirección web.
    /// </summary>
    internal static void MountCaricatureSheet(string caricatura, string destino,
        string? logo = null, int width = 1200, int height = 1800)
    {
        // A file that does not decode raises InvalidDataException, which the callers catch.
        using var sujeto = SKBitmap.Decode(caricatura)
            ?? throw new InvalidDataException("La caricatura no es una imagen.");

        using var hoja = new SKBitmap(width, height, false);
        using var lienzo = new SKCanvas(hoja);
        lienzo.Clear(SKColors.White);

        // Con logo el pie es más alto que con la dirección web.
        var conLogo = !string.IsNullOrWhiteSpace(logo) && File.Exists(logo);
        // A footer of 150 px with a logo and 70 px with the text line; both are taken off the
        // height available for the image.
        var pie = conLogo ? 150f : 70f;

        // This leaves a 60 px margin on every side plus the footer at the bottom. On a 1200×1800
        // sheet with a logo, a 1024×1024 image scales by min(1080/1024, 1530/1024) ≈ 1.055, to
        // about 1080×1080. It is then drawn at x = 60 and y = (1800 − 150 − 1080) / 2 = 285.
        var escala = Math.Min((hoja.Width - 120f) / sujeto.Width,
            (hoja.Height - 120f - pie) / sujeto.Height);
        var ancho = sujeto.Width * escala;
        var alto = sujeto.Height * escala;
        var x = (hoja.Width - ancho) / 2f;
        var y = (hoja.Height - pie - alto) / 2f;

        using var modo = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        lienzo.DrawBitmap(sujeto, new SKRect(x, y, x + ancho, y + alto), modo);

        // The logo box is 660 wide and centred, running from 180 px above the bottom edge to 50 px
        // above it. On 1200×1800 that is x 270–930 and y 1620–1750.
        var caja = new SKRect(width / 2f - 330, height - 60 - 120, width / 2f + 330, height - 60 + 10);
        // The text footer is used when there is no logo, and also when a logo exists on disk but
        // cannot be drawn.
        if (!conLogo || !LogoDelEvento.Dibujar(lienzo, logo!, caja))
        {
            using var tipografia = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
            using var texto = new SKPaint
            {
                Color = new SKColor(0x28, 0x28, 0x30),
                IsAntialias = true,
                Typeface = tipografia,
                TextSize = 38,
                TextAlign = SKTextAlign.Center,
            };
            lienzo.DrawText("www.fotocabina.example", width / 2f, height - 60, texto);
        }

        using var imagen = SKImage.FromBitmap(hoja);
        using var jpeg = imagen.Encode(SKEncodedImageFormat.Jpeg, 95);
        File.WriteAllBytes(destino, jpeg.ToArray());
    }

    /// <summary>Imprime la caricatura al momento, si la configuración lo pide.</summary>
    private async Task<ResultadoDeEnvio> ImprimirCaricaturaAsync(int hojas)
    {
        // The printable caricature is whatever Ruta1x holds. A missing file counts as not
        // composed.
        var caricatura = Resultado?.Ruta1x;
        if (caricatura is null || !File.Exists(caricatura))
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_SesionSinComponer"));

        // Los dos permisos: que el modo se imprima y que haya impresora.
        if (!_evento.Captura.Caricatura.SeImprime)
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_Caricatura_SoloDigital"));
        if (!RepartoDeImpresion.HayImpresora(_evento.Impresion))
            return new ResultadoDeEnvio(false, 0, Textos.T("Imp_SinImpresora"));

        // The print limit receives the sheets asked for and the sheets already printed. Any text
        // it returns blocks the print and is shown as it is.
        var motivo = MotivoParaNoImprimir?.Invoke(hojas, HojasImpresas);
        if (motivo is not null)
        {
            Avisar(motivo);
            return new ResultadoDeEnvio(false, 0, motivo);
        }

        var impresoras = await Task.Run(() => ImpresionDirecta.ImpresorasPara(_evento));
        ResultadoDeEnvio? ultimo = null;
        // Printers are tried in the order ImpresorasPara returns them. The first one that accepts
        // ends the loop, and the sheets are counted only once, for that printer.
        foreach (var impresora in impresoras)
        {
            ultimo = await PrintCaricatureAsync(_evento, caricatura, impresora, hojas);
            if (ultimo.Correcto)
            {
                HojasImpresas += hojas;
                HojasSumadas?.Invoke(hojas);
                return ultimo;
            }

            RegistroEnDisco.Anotar("caricatura", "La impresora " + impresora.Nombre + " no la imprimió: " + ultimo.Error);
        }

        // With an empty printer list, ultimo stays null and the generic cannot-print text is used,
        // both in the notice and in the result.
        Avisar(ultimo?.Error ?? Textos.T("Cab_NoImprime"));
        return ultimo ?? new ResultadoDeEnvio(false, 0, Textos.T("Cab_NoImprime"));
    }

    /// <summary>
    /// Monta la hoja de la caricatura a la medida del papel de la impresora y la
    /// manda a imprimir; la hoja temporal se borra después.
    /// </summary>
    private static async Task<ResultadoDeEnvio> PrintCaricatureAsync(Evento evento, string caricature,
        Impresora printer, int copies)
    {
        // A new GUID per call keeps two prints running at the same time from writing the same
        // temporary sheet.
        var sheet = Path.Combine(Path.GetTempPath(), "TorvoTec", $"caricatura_{Guid.NewGuid():N}.jpg");
        try
        {
            await Task.Run(() =>
            {
                // El papel real de la impresora.
                var (anchoPx, altoPx) = PaginaDePrueba.Medidas(ImpresionDirecta.PaperOf(printer), false);
                Directory.CreateDirectory(Path.GetDirectoryName(sheet)!);
                MountCaricatureSheet(caricature, sheet, evento.Captura.LogoVigente,
                    anchoPx, altoPx);
            }).ConfigureAwait(false);
            return await ImpresionDirecta.ImprimirAsync(evento, sheet, printer, copies).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            RegistroEnDisco.Anotar("caricatura", "No se pudo montar la hoja para " + printer.Nombre + ": " + ex.Message);
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_NoImprime"));
        }
        finally
        {
            // The temporary sheet is removed whatever happened. If the delete fails with a disk or
            // permission error, the file is left and nothing is reported.
            try { File.Delete(sheet); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>La hoja de stickers recién montada; null mientras no hay ninguna.</summary>
    public HojaDeStickers? Sticker { get; private set; }

    private async Task ProcesarStickerAsync(IReadOnlyList<string> fotos, CancellationToken ct)
    {
        if (fotos.Count == 0) return;

        // Carpeta propia: la caricatura y los stickers tienen cada uno la suya
        // bajo Prints.
        var carpeta = Path.Combine(_carpetas.Prints, "Stickers", _nombreDeSesion);
        Directory.CreateDirectory(carpeta);

        var sticker = _evento.Captura.Sticker;
        AvanceDeLaIa?.Invoke(Textos.T("Cab_Sticker_Dibujando"));

        var cronometro = Stopwatch.StartNew();
        // El arranque va en paralelo con la foto de la IA.
        var warmedUp = new AyudanteDeStickers().WarmUpAsync(ct);

        // La hoja de la IA. La foto original de la que parte
        // se queda intacta.
        var (imagenDeLaIa, porque) = await GenerateWithAiAsync(
            fotos[0], AiGenerations.Stickers(sticker), "ai_torvotec_stickers", ct).ConfigureAwait(false);

        if (imagenDeLaIa is null)
        {
            RegistroEnDisco.Anotar("stickers", "La IA no devolvió la hoja.");
            Avisar(Textos.T("Cab_Sticker_NoGeneraMotivo", porque));
            return;
        }
        RegistroEnDisco.Anotar("stickers", $"Hoja de la IA recibida en {cronometro.Elapsed.TotalSeconds:0.0} s.");

        await warmedUp.ConfigureAwait(false);

        // El JPEG y el PNG llevan su extensión.
        var imagenDeLaIaPath = Path.Combine(carpeta, EsJpeg(imagenDeLaIa) ? "ia.jpg" : "ia.png");
        await File.WriteAllBytesAsync(imagenDeLaIaPath, imagenDeLaIa, ct).ConfigureAwait(false);

        AvanceDeLaIa?.Invoke(Textos.T("Cab_Sticker_Montando"));

        string? motivo = null;
        // The helper's reason arrives through the callback and is logged only when the sheet could
        // not be mounted.
        var montada = await new AyudanteDeStickers().MontarAsync(imagenDeLaIaPath, carpeta,
            sticker.CarasValidas, "SnapStickers", "www.fotocabina.example", ct,
            m => motivo = m, logo: _evento.Captura.LogoVigente).ConfigureAwait(false);

        if (montada is null)
        {
            RegistroEnDisco.Anotar("stickers", "No se pudo montar la hoja: " + motivo);
            Avisar(Textos.T("Cab_Sticker_NoGenera"));
            return;
        }
        RegistroEnDisco.Anotar("stickers", $"Hoja montada con {montada.Piezas} stickers en {cronometro.Elapsed.TotalSeconds:0.0} s: {montada.Hoja}");

        // Sticker is set before the copy to Impresiones and cleared again if that copy fails. Only
        // a sheet that reached Impresiones stays printable.
        Sticker = montada;

        // → Impresiones /1x/ (IMG_STICKERS-CARICATURA): la hoja es una imagen igual
        // que el resto.
        try
        {
            Directory.CreateDirectory(_carpetas.Prints);
            Directory.CreateDirectory(_carpetas.PrintsThumb);

            var ruta1x = _carpetas.RutaImpresion1x(_nombreDeSesion);
            File.Copy(montada.Hoja, ruta1x, overwrite: true);
            GuardarMiniatura(ruta1x, _carpetas.RutaMiniatura(_nombreDeSesion));

            // Both the 1x and the 2x slot point at the same sheet.
            Resultado = new ResultadoDeImpresion(ruta1x, ruta1x, _carpetas.RutaMiniatura(_nombreDeSesion));

            Entregado(ruta1x, TipoDeMaterial.Tira);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            RegistroEnDisco.Anotar("stickers", "No se pudo dejar la hoja en Impresiones: " + ex.Message);
            Avisar(Textos.T("Cab_Sticker_NoGenera"));
            Sticker = null;
        }
    }

    /// <summary>Imprime la hoja de stickers en la PixCut, con las copias de la cola.</summary>
    private async Task<ResultadoDeEnvio> ImprimirStickerAsync(int hojas,
        Action<string>? onPrinterStep = null)
    {
        var hoja = Sticker;
        if (hoja is null)
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_SesionSinComponer"));

        var motivo = MotivoParaNoImprimir?.Invoke(hojas, HojasImpresas);
        if (motivo is not null)
        {
            Avisar(motivo);
            return new ResultadoDeEnvio(false, 0, motivo);
        }

        // Dos stickers que piden la misma hoja irían uno detrás del otro por la PixCut.
        await PixcutLibre.WaitAsync().ConfigureAwait(false);
        try
        {
            var ayudante = new AyudanteDeStickers();
            // Each copy is a separate pass through the helper, counted as soon as it succeeds. For
            // example, a failure on the third copy reports 2 sheets sent.
            for (var i = 0; i < hojas; i++)
            {
                RegistroEnDisco.Anotar("stickers", $"Mandando la hoja {hoja.Carpeta} a la PixCut ({i + 1}/{hojas}).");

                var resultado = await ayudante.ImprimirAsync(hoja.Carpeta,
                    paso => { RegistroEnDisco.Anotar("pixcut", paso); onPrinterStep?.Invoke(paso); }).ConfigureAwait(false);

                if (!resultado.Correcto)
                {
                    RegistroEnDisco.Anotar("stickers", "La PixCut no imprimió: " + resultado.Error);

                    // El diagnóstico de la PixCut y el stderr del ayudante, junto al
                    // motivo en el registro.
                    if (!string.IsNullOrWhiteSpace(resultado.Registro))
                        RegistroEnDisco.Anotar("pixcut", resultado.Registro.Trim());

                    Avisar(Textos.T("Cab_Sticker_NoImprime", PixcutReason(resultado)));
                    // i is the number of copies already printed before this failure.
                    return new ResultadoDeEnvio(false, i, PixcutReason(resultado));
                }

                HojasImpresas += 1;
                HojasSumadas?.Invoke(1);
            }

            return new ResultadoDeEnvio(true, hojas, null);
        }
        finally
        {
            PixcutLibre.Release();
        }
    }

    /// <summary>La carpeta de una sesión de stickers, aunque falte alguna imagen.</summary>
    public static string StickerSheetFolder(EstructuraDeCarpetas folders, string session)
        => Path.Combine(folders.Prints, "Stickers", session);

    /// <summary>
    /// La hoja en disco de una caricatura, aunque su copia del guardado se haya borrado.
    /// </summary>
    public static string CaricatureSheet(EstructuraDeCarpetas folders, string session)
        => Path.Combine(folders.Prints, "Caricatures", session, "hoja-10x15.jpg");

    /// <summary>
    /// Reimprime una caricatura del guardado: con la copia, se monta su hoja a la
    /// medida de cada impresora; sin ella se imprime la hoja de 10×15 del disco.
    /// </summary>
    public static async Task<ResultadoDeEnvio> ReprintCaricatureAsync(Evento evento,
        EstructuraDeCarpetas folders, string session, string? caricatureCopy)
    {
        var hasCopy = caricatureCopy is not null && File.Exists(caricatureCopy);
        var sheet = CaricatureSheet(folders, session);
        // This fails only when neither the saved copy nor the stored sheet exists.
        if (!hasCopy && !File.Exists(sheet))
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_SesionSinComponer"));
        if (!RepartoDeImpresion.HayImpresora(evento.Impresion))
            return new ResultadoDeEnvio(false, 0, Textos.T("Imp_SinImpresora"));

        // A toda impresora apta hasta que una la acepte, como en la toma
        // original, y el papel del reimpreso sale de la propia impresora.
        ResultadoDeEnvio? last = null;
        foreach (var printer in await Task.Run(() => ImpresionDirecta.ImpresorasPara(evento)).ConfigureAwait(false))
        {
            last = hasCopy
                ? await PrintCaricatureAsync(evento, caricatureCopy!, printer, 1).ConfigureAwait(false)
                : await ImpresionDirecta.ImprimirAsync(evento, sheet, printer, 1).ConfigureAwait(false);
            if (last.Correcto)
                return last;
            RegistroEnDisco.Anotar("caricatura", "La impresora " + printer.Nombre + " no reimprimió la caricatura: " + last.Error);
        }

        return last ?? new ResultadoDeEnvio(false, 0, Textos.T("Cab_NoImprime"));
    }

    /// <summary>
    /// Reimprime una hoja de stickers del guardado sin montarla otra vez: la carpeta
    /// de la sesión vuelve a pasar por la PixCut.
    /// </summary>
    public static async Task<ResultadoDeEnvio> ReprintStickerSheetAsync(string sheetFolder)
    {
        if (!Directory.Exists(sheetFolder))
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_SesionSinComponer"));

        // This is the same semaphore as a session's sticker print, so a reprint waits for any
        // sheet already in progress.
        await PixcutLibre.WaitAsync().ConfigureAwait(false);
        try
        {
            RegistroEnDisco.Anotar("stickers", $"Reimprimiendo la hoja {sheetFolder} por la PixCut.");

            var resultado = await new AyudanteDeStickers().ImprimirAsync(
                sheetFolder, paso => RegistroEnDisco.Anotar("pixcut", paso)).ConfigureAwait(false);

            if (resultado.Correcto)
                return new ResultadoDeEnvio(true, 1, null);

            RegistroEnDisco.Anotar("stickers", "La PixCut no reimprimió: " + resultado.Error);
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_Sticker_NoImprime", PixcutReason(resultado)));
        }
        finally
        {
            PixcutLibre.Release();
        }
    }

    /// <summary>
    /// Lo que se le dice a la operadora de una hoja que la PixCut no imprimió: el USB
    /// perdido tiene su texto; el resto, el error tal cual, o vacío si no lo hay.
    /// </summary>
    internal static string PixcutReason(ResultadoDelAyudante result)
        => result.Code == "USB" ? Textos.T("Cab_Pixcut_UsbLost") : result.Error ?? "";

    /// <summary>Si los bytes empiezan con la firma de un JPEG.</summary>
    private static bool EsJpeg(byte[] datos)
        => datos.Length > 2 && datos[0] == 0xFF && datos[1] == 0xD8;

    private static void GuardarMiniatura(string origen, string destino)
    {
        using var bitmap = SKBitmap.Decode(origen) ?? throw new InvalidDataException("La hoja no es una imagen.");
        // Ambos lados: una hoja en sentido vertical tiene el alto mayor.
        var escala = (double)GeneradorDeImpresion.LadoDeLaMiniatura / Math.Max(bitmap.Width, bitmap.Height);

        using var pequeño = bitmap.Resize(
            new SKImageInfo((int)(bitmap.Width * escala), (int)(bitmap.Height * escala)),
            SKFilterQuality.Medium);

        using var imagen = SKImage.FromBitmap(pequeño);
        using var datos = imagen.Encode(SKEncodedImageFormat.Jpeg, 85);
        File.WriteAllBytes(destino, datos.ToArray());
    }

    /// <summary>
    /// Avisa de que arranca el efecto IA de las fotos, cuando hay fotos pendientes
    /// y el saldo alcanza.
    /// </summary>
    public event Action? AiEffectStarted;

    /// <summary>
    /// Caricature and sticker always count as AI. Other modes count only when the session effect
    /// applies, which happens only in AiPhoto mode with a fixed style.
    /// </summary>
    public bool UsesAi
    {
        get
        {
            // Caricatura y sticker generan siempre a través de la IA.
            if (Modo is ModoCaptura.Caricatura or ModoCaptura.Sticker)
                return true;

            // El efecto que se aplica en producción es el de la sesión: el del
            // evento, con el estilo que eligió la persona si eligió uno.
            return AppliesAiEffect(SessionAiEffect());
        }
    }

    /// <summary>
    /// El efecto IA con el que se va a producir esta sesión: el del evento tal
    /// cual, o el mismo efecto con el estilo que la persona eligió
    /// (<see cref="AiStyle"/>).
    /// </summary>
    private AiEffect SessionAiEffect()
        => AiStyle is null ? _evento.Efectos.AiEffect : _evento.Efectos.AiEffect.WithStyle(AiStyle);

    /// <summary>
    /// Un estilo IA fijo es parte del evento, y sólo se aplica en el modo de foto
    /// con IA.
    /// </summary>
    private bool AppliesAiEffect(AiEffect effect)
        => effect.HasFixedStyle && Modo is ModoCaptura.AiPhoto;

    /// <summary>El plazo que tiene cada foto del efecto IA.</summary>
    private static readonly TimeSpan AiEffectLimit = TimeSpan.FromSeconds(75);

    private async Task<IReadOnlyList<string>> ApplyAiEffectAsync(
        IReadOnlyList<string> photos, CancellationToken ct)
    {
        // This is chosen from AiStyle and the event, so it is the same effect UsesAi reports.
        var effect = SessionAiEffect();

        // Outside AiPhoto mode, without a fixed style, or with no photos, the list goes back
        // untouched.
        if (!AppliesAiEffect(effect) || photos.Count == 0)
            return photos;

        // El generador nunca rompe el flujo: si algo falla de forma que no previmos,
        // la sesión sigue con lo que hay y queda anotado.
        try
        {
            // Any failure other than cancellation keeps the session going with the untreated
            // photos.
            return await RunAiEffectAsync(effect, photos, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistroEnDisco.Anotar("cabina", $"El efecto IA falló de forma inesperada: {ex.GetType().Name}");
            WarnAiEffect(Textos.T("Cab_IaNoAplicada", photos.Count, photos.Count,
                ServicioDeCuenta.AiReason(AiFailure.EngineFailure)));
            return photos;
        }
    }

    private async Task<IReadOnlyList<string>> RunAiEffectAsync(
        AiEffect effect, IReadOnlyList<string> photos, CancellationToken ct)
    {
        // La edición que pide el efecto: un estilo guardado de la cuenta, un fondo o
        // los estilos predefinidos.
        AiEdit edit = effect.CustomStyleId != null
            ? new AiEdit.SavedCustom(effect.CustomStyleId)
            : effect.IsBackground
                ? new AiEdit.Background(effect.PresetIds[0])
                : new AiEdit.Style(effect.PresetIds);
        // The effect session is built on the first run only and kept for the rest of the session.
        // A later ProcesarAsync, for example after a photo is replaced, reuses it together with
        // the edit captured in this first lambda.
        _aiEffect ??= new AiEffectSession((number, photo, key, token) =>
            ApplyAiToPhotoAsync(number, photo, edit, key, token), AiEffectLimit)
        {
            TimedOutReason = Textos.T("Cab_IaTiempo"),
            UnexpectedReason = Textos.T("Cab_IaNoGuardada"),
            Unexpected = (number, ex)
                => RegistroEnDisco.Anotar("cabina", $"Efecto IA, foto {number}: {ex.GetType().Name}")
        };

        // Only the pending count is priced, and only when it is above zero. With nothing pending
        // there is no balance check and no AiEffectStarted, but ApplyAsync below still runs.
        var pending = _aiEffect.Pending(photos);
        if (pending > 0)
        {
            var noApply = await CheckCoinsAsync(effect, pending, ct);
            if (noApply != null)
            {
                WarnAiEffect(Textos.T("Cab_IaNoAplicada", pending, photos.Count, noApply));
                return photos;
            }
            AiEffectStarted?.Invoke();
        }

        var result = await _aiEffect.ApplyAsync(photos, ct);
        RegistroEnDisco.Anotar("cabina",
            $"Efecto IA «{effect.StyleName}»: {result.Applied} de {photos.Count} photos.");

        foreach (var fresh in result.Fresh) Entregado(fresh, TipoDeMaterial.Tratada);
        var failure = result.FirstFailure;
        if (failure != null)
        {
            // The reported failures are the photos that were not applied. With 4 photos and 3
            // applied, the notice speaks of 1 of 4.
            WarnAiEffect(Textos.T("Cab_IaNoAplicada", photos.Count - result.Applied,
                photos.Count, failure));
        }
        // The returned list, not the input, goes on to composition, so the photos the effect
        // replaced are the ones that reach the strip.
        return result.Photos;
    }

    /// <summary>
    /// Manda una foto a generar y devuelve los bytes, o null con el motivo.
    /// </summary>
    private async Task<(byte[]? Bytes, string? Reason)> GenerateWithAiAsync(
        string photo, AiEdit edit, string productId, CancellationToken ct)
    {
        // Antes del gasto, para no agotar los intentos con una foto que no abre.
        var jpeg = AiPhotoInput.Prepare(photo);
        // The photo is prepared before the preflight, so an unreadable photo costs no balance
        // check and no generation.
        if (jpeg is null)
            return (null, Textos.T("Cab_IaFotoIlegible"));

        try
        {
            // El saldo y la oferta se miran antes de pedir la generación.
            var anuncio = await TorvoTec.Cuenta.AiPhoto.AiPreflight.CheckWithinAsync(
                t => _cuenta!.GetSnapCoinBalanceAsync(t),
                t => _cuenta!.GetAiOfferAsync(productId, t),
                1, TorvoTec.Cuenta.AiPhoto.AiPreflight.DefaultLimit, ct).ConfigureAwait(false);
            // A non-null preflight answer is the reason not to generate. Only one unit is asked
            // for here.
            if (anuncio is not null)
                return (null, ServicioDeCuenta.AiReason(anuncio.Value));

            var result = await _cuenta!.ApplyAiEditAsync(jpeg, edit, ct).ConfigureAwait(false);

            if (result.Success && result.Value is { } img)
                return (img.Bytes, null);
            // A failure that comes without its own reason is reported as a timeout.
            return (null, result.Reason ?? Textos.T("Cab_IaTiempo"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            RegistroEnDisco.Anotar("cabina", $"La generación con IA falló de forma inesperada: {ex.GetType().Name}");
            // La misma redacción que el aviso del preflight: no se le expone al
            // pagador el error crudo del servidor.
            return (null, ServicioDeCuenta.AiReason(AiFailure.EngineFailure));
        }
    }

    /// <summary>Saldo y oferta justos, para saber si alcanzan las fotos pendientes.</summary>
    private async Task<string?> CheckCoinsAsync(
        AiEffect effect, int pending, CancellationToken ct)
    {
        // The product follows the same precedence as the edit: a saved custom style wins over a
        // background, which wins over preset styles.
        var product = effect.CustomStyleId != null ? "ai_photo_custom"
            : effect.IsBackground ? "ai_photo_background"
            : "ai_photo_style";

        // El preflight al cabo del evento es aviso, no gasto ni parada dura
        return await TorvoTec.Cuenta.AiPhoto.AiPreflight.CheckWithinAsync(
            t => _cuenta!.GetSnapCoinBalanceAsync(t),
            t => _cuenta!.GetAiOfferAsync(product, t),
            pending, TorvoTec.Cuenta.AiPhoto.AiPreflight.DefaultLimit, ct) is { } aviso
            ? ServicioDeCuenta.AiReason(aviso)
            : null;
    }

    /// <summary>Manda una foto a editar, la guarda en la sesión y comprueba que se abre.</summary>
    private async Task<AiPhotoStep> ApplyAiToPhotoAsync(
        int number, string photo, AiEdit edit, string idempotencyKey, CancellationToken ct)
    {
        // Una foto que no abre falla sin salir de la PC y se apunta, en vez de pagar
        // el viaje y el adeudo.
        var jpeg = AiPhotoInput.Prepare(photo);
        if (jpeg is null)
            return AiPhotoStep.Failed(Textos.T("Cab_IaFotoIlegible"));

        var result = await _cuenta!.ApplyAiEditAsync(jpeg, edit, ct, idempotencyKey);

        if (!result.Success || result.Value is not { } img)
            return AiPhotoStep.Failed(result.Reason ?? Textos.T("Cab_IaTiempo"));

        // The extension follows what came back, PNG or JPEG.
        var target = _carpetas.AiResultPath(_nombreDeSesion, number, img.IsPng);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, img.Bytes, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RegistroEnDisco.Anotar("cabina", $"No se pudo guardar la foto {number} con IA: {ex.GetType().Name}");
            return AiPhotoStep.Failed(Textos.T("Cab_IaNoGuardada"));
        }

        // The file is reopened after writing, and a result that does not decode counts as failed.
        using var editada = Imagenes.Abrir(target);
        return editada is not null ? AiPhotoStep.Done(target) : AiPhotoStep.Failed(Textos.T("Cab_IaResultadoIlegible"));
    }

    /// <summary>Anota el aviso del efecto IA y lo pasa a quien escuche los problemas.</summary>
    private void WarnAiEffect(string texto)
    {
        // Unlike Avisar, this leaves UltimoProblema untouched. AI effect notices are logged and
        // raised but are not kept as the latest problem.
        RegistroEnDisco.Anotar("cabina", texto);
        Problema?.Invoke(texto);
    }

    /// <summary>
    /// Mete una foto repuesta en su sitio y recompone los productos de la sesión.
    /// Un índice fuera de las fotos de la sesión no hace nada.
    /// </summary>
    public Task ReponerFotoYRecomponerAsync(int indice, string ruta, CancellationToken ct)
    {
        // Indexes are 1-based. With 3 photos only 1, 2 and 3 are accepted; 0 or 4 return a
        // completed task and change nothing.
        if (indice < 1 || indice > _fotosDeLaSesion.Count)
            return Task.CompletedTask;

        var fotos = _fotosDeLaSesion.ToList();
        // This works on a copy. ProcesarAsync then stores it as the new session list and redoes
        // the AI effect and every product.
        fotos[indice - 1] = ruta;
        return ProcesarAsync(fotos, ct);
    }

    /// <summary>El estilo IA que eligió la persona, si eligió uno.</summary>
    public AiStyleChoice? AiStyle { get; init; }

    /// <summary>La plantilla con la que el motor compuso la tira de esta sesión.</summary>
    public Plantilla Plantilla => _plantilla;

    private async Task ProcesarInternoAsync(IReadOnlyList<string> fotos, CancellationToken ct)
    {
        await ComponerAsync(fotos, ct).ConfigureAwait(false);
        await GenerarAnimacionAsync(fotos, ct).ConfigureAwait(false);
    }

    private Task ComponerAsync(IReadOnlyList<string> fotos, CancellationToken ct)
        => Task.Run(() =>
        {
            // An empty list leaves the session without a strip.
            if (fotos.Count == 0) return; // evento sin foto: se queda sin tira
            // El GIF grabado no lleva tira.
            if (Modo is ModoCaptura.Gif) return;

            try
            {
                var contexto = new ContextoDeSesion
                {
                    Momento = DateTimeOffset.Now,
                    NumeroDeSesion = _numeroDeSesion,
                    NombreDelEvento = _evento.Nombre
                };

                Directory.CreateDirectory(_carpetas.Prints);
                Directory.CreateDirectory(_carpetas.PrintsThumb);

                // La hoja del plan de papel de la impresora decide cómo se monta la tira.
                Resultado = new GeneradorDeImpresion().Generar(
                    _plantilla,
                    fotos,
                    contexto,
                    _evento.Impresion.Nitidez,
                    _carpetas.RutaImpresion1x(_nombreDeSesion),
                    _carpetas.RutaImpresion2x(_nombreDeSesion),
                    _carpetas.RutaMiniatura(_nombreDeSesion),
                    MarcaDelPlan(),
                    PlanDeLaImpresion().Hoja);

                Entregado(Resultado.Ruta1x, TipoDeMaterial.Tira);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Que la tira no salga no debe pasar en silencio: se anota y se avisa.
                RegistroEnDisco.Anotar("cabina", "No se pudo componer la tira: " + ex.GetType().Name + ": " + ex.Message);
                Avisar(Textos.T("Cab_NoComponeImpresion", ex.Message));
            }
        }, ct);

    /// <summary>
    /// La marca de agua de esta sesión, o <c>null</c> si el local es PRO o el
    /// tope diario del Plan Gratis está agotado. La decisión se toma UNA sola vez
    /// (<see cref="_marcaDecidida"/>) y se reutiliza en la sesión.
    /// </summary>
    private Action<SkiaSharp.SKBitmap>? MarcaDelPlan()
    {
        if (_marcaDecidida)
            return _marcaDeEstaSesion;

        // The flag is set before counting, so a counting failure is not retried later in the
        // session. That failure leaves the session without a watermark.
        _marcaDecidida = true;
        try
        {
            // The composition is counted once per session. A recomposition after a replaced photo
            // reuses the stored answer instead of counting again.
            var contar = _cuenta!.RegistrarComposicionFinalizada();
            _marcaDeEstaSesion = contar ? _cuenta.AplicarMarcaDeAgua : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            RegistroEnDisco.Anotar("cuenta", "No se pudo contar la composición: " + ex.Message);
            _marcaDeEstaSesion = null;
        }

        return _marcaDeEstaSesion;
    }

    private bool _marcaDecidida;

    private Action<SkiaSharp.SKBitmap>? _marcaDeEstaSesion;

    /// <summary>
    /// El GIF y el MP4 de la sesión. En el modo de foto, si hay pose grabada, la
    /// animación se hace con los fotogramas de la pose; sin pose, hace falta más de
    /// una foto.
    /// </summary>
    private async Task GenerarAnimacionAsync(IReadOnlyList<string> fotos, CancellationToken ct)
    {
        if (fotos.Count == 0)
            return;

        if (!_evento.Captura.DebeCrearGif(_modosPro))
            return;

        // Sin FFmpeg no hay animación que hacer. En el GIF grabado se
        // avisa; en el resto basta con el registro.
        if (!Ffmpeg.Disponible)
        {
            if (Modo == ModoCaptura.Gif)
                Avisar(Textos.T("Cab_SinFfmpeg"));
            else
                RegistroEnDisco.Anotar("cabina", $"Sesión {_nombreDeSesion}: sin FFmpeg, no se genera el GIF extra.");
            return;
        }

        // Ambos productos quedan junto a la tira, unidos por el mismo nombre de sesión.
        var rutaGif = _carpetas.RutaAnimacion(_nombreDeSesion, "gif");
        var rutaMp4 = _carpetas.RutaAnimacion(_nombreDeSesion, "mp4");
        Directory.CreateDirectory(_carpetas.Animated);

        // La carpeta temporal de los fotogramas de la pose;
        // se borra al terminar, salga o no el gif.
        string? carpetaDeLaPose = null;
        try
        {
            IReadOnlyList<string> cuadros = fotos;
            var ajustes = _evento.Captura.Gif;

            // The pose is used only in photo mode. Other modes animate the captured photos
            // themselves.
            if (Modo == ModoCaptura.Foto)
            {
                var (carpeta, fotogramasDeLaPose) = await PrepararLosCuadrosDeLaPoseAsync(fotos, ct);
                carpetaDeLaPose = carpeta;

                if (fotogramasDeLaPose.Count > 0)
                {
                    // La pose va hacia delante, a su propio ritmo, sin ida y vuelta.
                    cuadros = fotogramasDeLaPose;
                    // This is a copy of the event's GIF settings with the pose's own frame delay
                    // and no reverse. The event's settings stay as they were.
                    ajustes = new ModoGif
                    {
                        Habilitado = ajustes.Habilitado,
                        Tamano = ajustes.Tamano,
                        RetardoEntreCuadrosMs = GifDeLaPose.RetardoEntreCuadrosMs,
                        Reverso = false,
                        NumeroDeFotos = ajustes.NumeroDeFotos,
                        ImagenesSuperpuestas = ajustes.ImagenesSuperpuestas,
                    };
                }
                else if (fotos.Count < 2)
                {
                    RegistroEnDisco.Anotar("cabina",
                        $"Sesión {_nombreDeSesion}: una sola foto y sin pose grabada, no hay animación que hacer.");
                    // This return still passes through finally, so listening stops and the
                    // temporary folder is deleted.
                    return;
                }
            }

            var modoGifSesion = new GeneradorDeAnimaciones();

            var resultado = await modoGifSesion.GenerarAsync(cuadros, ajustes, rutaGif, rutaMp4, ct, marcaDeAgua: _marcaDeLosClips);

            if (!resultado.Correcto)
            {
                Avisar(Textos.T("Cab_NoGeneraGif", resultado.Error));
            }
            else
            {
                RutaGif = resultado.Gif;
                RutaMp4 = resultado.Mp4;

                // El MP4 para guardar o compartir sale junto a los otros productos.
                if (resultado.Mp4 is not null)
                    _exportador.Exportar(resultado.Mp4, TipoDeMaterial.Animation);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Avisar(Textos.T("Cab_NoGeneraGif", ex.Message));
        }
        finally
        {
            // This runs on every exit. Once the animation is decided, the pose buffer is no longer
            // needed.
            DejarDeEscucharLaPose();
            BorrarLaCarpeta(carpetaDeLaPose);
        }
    }

    private BufferDePose? _pose;

    private Action<byte[]>? _alRecibirPose;

    /// <summary>Los fotogramas de la pose de cada foto, por su índice.</summary>
    private readonly Dictionary<int, IReadOnlyList<byte[]>> _posesPorFoto;

    /// <summary>
    /// Empieza a guardar los fotogramas de la vista en vivo para el gif de la pose,
    /// sólo en el modo de foto, si la sesión crea gif
    /// y hay FFmpeg.
    /// </summary>
    public void EscucharLaPose()
    {
        // A second call while a buffer exists does nothing, so the handler is never subscribed
        // twice.
        if (_pose is not null
            || (Modo != ModoCaptura.Foto)
            || !_evento.Captura.DebeCrearGif(_modosPro)
            || !Ffmpeg.Disponible)
        {
            return;
        }

        // Keeps the last five seconds of live view.
        _pose = new BufferDePose(TimeSpan.FromSeconds(5));
        // The delegate is stored so the very same instance can be unsubscribed later.
        _alRecibirPose = _pose.Recibir;
        _camara.FotogramaRecibido += _alRecibirPose;
    }

    public void DejarDeEscucharLaPose()
    {
        if (_alRecibirPose is not null)
            _camara.FotogramaRecibido -= _alRecibirPose;

        _alRecibirPose = null;
        _pose?.Vaciar();
    }

    /// <summary>
    /// Recorta la pose de la foto que se va a hacer y la guarda, y vacía el tramo
    /// para el disparo de después. Se llama antes de pedir la foto.
    /// </summary>
    private void GuardarLaPoseDeLaFoto(int indice)
    {
        if (_pose is null)
            return;

        // Math.Max keeps a template that reports zero photos from reaching SegundosPorFoto as
        // zero.
        var segundosPorFoto = GifDeLaPose.SegundosPorFoto(Math.Max(1, _plantilla.NumeroDeFotos));
        var recortada = _pose.Ultimos(TimeSpan.FromSeconds(segundosPorFoto));

        // Una pose vacía no pisa la que ya se guardó para esa foto.
        if (recortada.Count > 0 || !_posesPorFoto.ContainsKey(indice))
            _posesPorFoto[indice] = recortada;
        _pose.Vaciar();
    }

    /// <summary>
    /// Procesa los fotogramas de la pose de cada foto como los del vídeo y los deja en
    /// una carpeta temporal, con la foto final repetida al cierre. Con menos de tres
    /// fotogramas no hay gif de la pose.
    /// </summary>
    private async Task<(string? Carpeta, IReadOnlyList<string> Fotogramas)> PrepararLosCuadrosDeLaPoseAsync(
        IReadOnlyList<string> fotos, CancellationToken ct)
    {
        if (_posesPorFoto.Count == 0)
            return (null, Array.Empty<string>());

        var carpeta = Path.Combine(Path.GetTempPath(), "TorvoTec", "pose_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);

        var verde = _evento.Efectos.PantallaVerde;

        var carpetaDestino = carpeta;
        var listos = await Task.Run<IReadOnlyList<string>>(() =>
        {
            // El mismo procesado que el vídeo.
            using var procesado = new ProcesadoDeGrabacion(_evento,
                _evento.Efectos, verde, verde.Configurado ? verde.Fondo : null, verde.Superposicion);
            var fotogramas = new List<string>();

            // Photo indexes are 1-based here, matching the keys GuardarLaPoseDeLaFoto stored.
            // Photos with no stored pose are skipped.
            for (var f = 1; f <= fotos.Count; f++)
            {
                if (!_posesPorFoto.TryGetValue(f, out var de))
                    continue;

                // Seguidos: que el gif avance de la primera foto a la última.
                foreach (var fotograma in de)
                {
                    ct.ThrowIfCancellationRequested();

                    var listo = procesado.ProcesarAhora(fotograma);
                    if (listo is null)
                        continue;

                    // Names run in a single sequence across all photos (pose_0001, pose_0002,
                    // ...), and the repeated final frames continue the same count. Sorting by name
                    // therefore keeps the order from the first photo to the last.
                    var ruta = Path.Combine(carpetaDestino, $"pose_{fotogramas.Count + 1:D4}.jpg");
                    File.WriteAllBytes(ruta, listo);
                    fotogramas.Add(ruta);
                }
            }

            // Fewer than three processed frames gives no pose animation. The folder is still
            // returned, so the caller deletes it.
            if (fotogramas.Count < 3)
                return Array.Empty<string>();

            // La última foto cierra el gif, repetida para que se quede un rato parada.
            var final = Path.Combine(carpetaDestino, "final.jpg");
            if (ReducirLaFotoFinal(fotos[fotos.Count - 1], final))
            {
                for (var i = 0; i < GifDeLaPose.FotogramasDeLaFotoFinal; i++)
                {
                    var ruta = Path.Combine(carpetaDestino, $"pose_{fotogramas.Count + 1:D4}.jpg");
                    File.Copy(final, ruta);
                    fotogramas.Add(ruta);
                }
            }

            RegistroEnDisco.Anotar("cabina",
                $"GIF de la pose: {fotogramas.Count} fotogramas a {8} por segundo.");
            return fotogramas;
        }, ct);

        return (carpetaDestino, listos);
    }

    /// <summary>
    /// Reduce la foto final a 1280 px de ancho como mucho, para el gif. El original
    /// no se toca.
    /// </summary>
    private static bool ReducirLaFotoFinal(string origen, string destino)
    {
        try
        {
            using var original = SKBitmap.Decode(origen);
            if (original is null)
                return false;

            var ancho = Math.Min(1280, original.Width);
            // Height keeps the aspect ratio. For example, a 6000×4000 photo becomes 1280×853,
            // since 4000 × 1280 / 6000 = 853.3, rounded. A photo 1280 wide or narrower keeps its
            // own size.
            var alto = (int)Math.Round(original.Height * ((double)ancho / original.Width));
            using var chico = original.Resize(new SKImageInfo(ancho, alto), SKFilterQuality.High);
            if (chico is null)
                return false;

            using var imagen = SKImage.FromBitmap(chico);
            using var datos = imagen.Encode(SKEncodedImageFormat.Jpeg, 92);
            File.WriteAllBytes(destino, datos.ToArray());
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin el gif de la pose, no sin el de la sesión.
            return false;
        }
    }

    /// <summary>
    /// Borra la carpeta temporal de los fotogramas: no se dejan colgados hasta el
    /// vaciado del inicio, que en los despliegues es tarde o no llega.
    /// </summary>
    private static void BorrarLaCarpeta(string? carpeta)
    {
        if (carpeta is null)
            return;

        try { Directory.Delete(carpeta, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Ruta del GIF de la sesión, si se generó.</summary>
    public string? RutaGif { get; private set; }

    /// <summary>Ruta del vídeo MP4 de la sesión, si se generó.</summary>
    public string? RutaMp4 { get; private set; }

    /// <summary>Hojas ya impresas en esta sesión.</summary>
    public int HojasImpresas { get; private set; }

    /// <summary>Las hojas recién mandadas, para que el motor compare.</summary>
    public event Action<int>? HojasSumadas;

    /// <summary>
    /// Dueña de la cola de impresión de la cabina. Si
    /// devuelve un motivo, el trabajo no se manda: la cabina avisa con ese motivo.
    /// </summary>
    public Func<int, int, string?>? MotivoParaNoImprimir { get; set; }

    /// <summary>
    /// El envoltorio del motor (<c>CabinaActiva</c>) que sigue cada envío a la
    /// impresora; recibe el envío y le pasa, si quiere,
    /// quién escucha los pasos de la impresora.
    /// </summary>
    public Func<Func<Action<string>?, Task<ResultadoDeEnvio>>, Task<ResultadoDeEnvio>>? TrackPrint { get; set; }

    /// <summary>
    /// Encadena el envío con el envoltorio del local, si lo hay.
    /// </summary>
    private Task<ResultadoDeEnvio> Tracked(Func<Action<string>?, Task<ResultadoDeEnvio>> send)
        => TrackPrint is { } track ? track(send) : send(null);

    /// <summary>Manda a imprimir la sesión si la configuración lo pide.</summary>
    public Task ImprimirAsync(CancellationToken ct)
    {
        // Sticker and caricature sends are started without being awaited. This method returns a
        // completed task while the sheet prints.
        if (Modo == ModoCaptura.Sticker)
        {
            // La hoja sale sola si el modo lo pide y ya está montada.
            if (_evento.Captura.Sticker.ImprimirAlMomento && Sticker is not null)
                Tracked(step => ImprimirStickerAsync(1, step));
            return Task.CompletedTask;
        }

        if (Modo == ModoCaptura.Caricatura)
        {
            // La caricatura sale sola si el evento lo pide y hay impresora.
            if (_evento.Captura.Caricatura.PrintsOnItsOwn(_evento.Impresion)
                && Resultado is not null && RepartoDeImpresion.HayImpresora(_evento.Impresion))
            {
                Tracked(_ => ImprimirCaricaturaAsync(1));
            }

            return Task.CompletedTask;
        }

        // The regular strip prints on its own only when automatic printing is on, a result is
        // composed and a printer exists.
        if (!_evento.Impresion.ImprimirAutomaticamente || Resultado is null
            || !RepartoDeImpresion.HayImpresora(_evento.Impresion))
        {
            return Task.CompletedTask;
        }

        return Tracked(step => Imprimir(1, step));
    }

    /// <summary>
    /// El plan de papel de esta impresión: el de la plantilla en la impresora que
    /// le toca al evento.
    /// </summary>
    private PlanDeImpresion PlanDeLaImpresion()
        => ImpresionDirecta.PlanPara(_plantilla, ImpresionDirecta.ImpresoraPara(_evento));

    /// <summary>
    /// Anota en el registro el plan de papel de esta impresión y sus avisos, y avisa
    /// del que lo restringe, si lo hay.
    /// </summary>
    private void AnotarElPlan(PlanDeImpresion plan)
    {
        RegistroEnDisco.Anotar("impresora",
            $"Plan: diseño {plan.Diseno.Nombre}, papel {plan.Papel?.Nombre ?? "desconocido"}, " +
            $"{(plan.UsaHoja ? $"{plan.Tiras} tira(s) montadas" : "una por hoja")}.");

        // Information notices stay out of the log; warnings and errors are written.
        foreach (var aviso in plan.Avisos.Where(a => a.Gravedad != GravedadDelAviso.Informacion))
            RegistroEnDisco.Anotar("impresora", $"Aviso de papel ({aviso.Gravedad}): {aviso.Clave}");

        // The first error is shown to the operator only when the plan can print.
        if (!plan.NoSeImprime)
        {
            if (plan.Avisos.FirstOrDefault(a => a.Gravedad == GravedadDelAviso.Error) is { } bloqueo)
                Avisar(Core.Idiomas.TextosDelNucleo.T(bloqueo.Clave,
                    FormatosDePapel.EnLaUnidad(bloqueo.Valores)));
        }
    }

    /// <summary>Imprime la sesión ya compuesta.</summary>
    public async Task<ResultadoDeEnvio> Imprimir(int copias, Action<string>? onPrinterStep = null)
    {
        // Sticker and caricature go to their own paths, each with its own limit check.
        if (Modo == ModoCaptura.Sticker)
            return await ImprimirStickerAsync(copias, onPrinterStep);

        if (Modo == ModoCaptura.Caricatura)
            return await ImprimirCaricaturaAsync(copias);

        if (Resultado is null)
            return new ResultadoDeEnvio(false, 0, Textos.T("Cab_SesionSinComponer"));

        var motivo = MotivoParaNoImprimir?.Invoke(copias, HojasImpresas);
        if (motivo is not null)
        {
            Avisar(motivo);
            return new ResultadoDeEnvio(false, 0, motivo);
        }

        var envio = await ImpresionDirecta.ImprimirSesionAsync(_evento, _plantilla, Resultado.Ruta1x, Resultado.Ruta2x,
            copias);

        // Copies are counted only on success. The plan is then computed on a pool thread and
        // logged.
        if (envio.Correcto)
        {
            HojasImpresas += copias;

            HojasSumadas?.Invoke(copias);

            AnotarElPlan(await Task.Run(PlanDeLaImpresion));
        }

        if (!envio.Correcto)
            Avisar(envio.Error ?? Textos.T("Cab_NoImprime"));
        return envio;
    }

    // _______________________________________________________________________________
    //  PixCut: dos salidas que no se pueden mezclar
    // _______________________________________________________________________________

    /// <summary>
    /// Una PixCut, una hoja a la vez: dos stickers que
    /// salen casi a la vez —un repique del botón, o una reimpresión mientras una hoja
    /// imprime— se mandan uno detrás del otro. Va delante del ayudante.
    /// </summary>
    private static readonly SemaphoreSlim PixcutLibre = new(1, 1);
}
