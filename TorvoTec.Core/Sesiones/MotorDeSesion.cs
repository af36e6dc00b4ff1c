/*
 * Runs one capture session as a loop of countdown, capture and optional review for each shot,
 * followed by processing and printing, and reports progress through events and state changes.
 * Camera and output work goes through IAccionesDeSesion, and every wait goes through IReloj. A
 * redo request cancels only the current countdown or review, through a linked token source; the
 * last photo is dropped and that shot is repeated. The caller's token cancels the whole session.
 * Timings depend on Modo and are read from the capture settings for each shot.
 */
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Core.Sesiones;

public sealed class MotorDeSesion
{
    private readonly ConfiguracionCaptura _captura;
    private readonly IAccionesDeSesion _acciones;
    private readonly IReloj _reloj;
    private readonly List<string> _fotos = new();
    private readonly List<string> _clips = new();

    /// <summary>
    /// Non-null only while Interrumpible is awaiting; Rehacer cancels it.
    /// </summary>
    private CancellationTokenSource? _interrupcion;
    /// <summary>
    /// Reset at the start of each interruptible wait, so a cancellation counts as a redo only if
    /// Rehacer ran during that wait.
    /// </summary>
    private bool _rehacerPedido;
    /// <summary>
    /// Counts capture failures in a row and is passed to AlFallarLaFoto. It is reset on each
    /// success and on each run.
    /// </summary>
    private int _fallosSeguidos;

    public MotorDeSesion(ConfiguracionCaptura captura, IAccionesDeSesion acciones, IReloj reloj)
    {
        _captura = captura;
        _acciones = acciones;
        _reloj = reloj;
    }

    public ModoCaptura Modo { get; set; } = ModoCaptura.Foto;

    public IReadOnlyList<string> Clips => _clips;

    private bool EsGrabacion => Modo is ModoCaptura.Boomerang or ModoCaptura.Video;


    /// <summary>
    /// The shot number is 1-based. Only Gif, Video, AiPhoto and the default photo settings time the
    /// first shot differently from later ones.
    /// </summary>
    private int SegundosDeCuentaAtras(int numero) => Modo switch
    {
        ModoCaptura.Gif => numero == 1 ? _captura.Gif.SegundosAntesPrimeraFoto : _captura.Gif.SegundosAntesOtrasFotos,
        ModoCaptura.Boomerang => _captura.Boomerang.SegundosCuentaAtras,
        ModoCaptura.Video => numero == 1 ? _captura.Video.SegundosAntesPrimerClip : _captura.Video.SegundosAntesOtrosClips,
        ModoCaptura.Sticker => _captura.Sticker.SegundosCuentaAtras,
        ModoCaptura.Caricatura => _captura.Caricatura.SegundosCuentaAtras,
        ModoCaptura.AiPhoto => numero == 1 ? _captura.AiPhoto.FirstPhotoSeconds : _captura.AiPhoto.OtherPhotosSeconds,
        _ => numero == 1 ? _captura.Foto.SegundosAntesPrimeraFoto : _captura.Foto.SegundosAntesOtrasFotos,
    };

    /// <summary>
    /// Recordings never get a timed review.
    /// </summary>
    public int SegundosDeRevision => Modo switch
    {
        ModoCaptura.Gif => _captura.Gif.SegundosRevision,
        ModoCaptura.Boomerang or ModoCaptura.Video => 0,
        ModoCaptura.Sticker => _captura.Sticker.SegundosRevision,
        ModoCaptura.Caricatura => _captura.Caricatura.SegundosRevision,
        ModoCaptura.AiPhoto => _captura.AiPhoto.ReviewSeconds,
        _ => _captura.Foto.SegundosRevision,
    };

    public EstadoSesion Estado { get; private set; } = EstadoSesion.Reposo;
    public IReadOnlyList<string> Fotos => _fotos;


    public event Action<EstadoSesion>? EstadoCambiado;

    public event Action<int>? CuentaAtras;

    public event Action? Destello;

    public event Action<int, string>? FotoTomada;

    public event Action<int>? FotoDescartada;

    /// <summary>
    /// At least one photo must exist, so the first countdown cannot be redone and recordings never
    /// qualify.
    /// </summary>
    public bool PuedeRehacer => _fotos.Count > 0 && Estado is EstadoSesion.CuentaAtras or EstadoSesion.Revisando;

    public void Rehacer()
    {
        if (!PuedeRehacer) return;
        _rehacerPedido = true;
        // If the wait has just ended, its source may already be disposed, and that race is
        // ignored. A flag set while no wait runs is cleared by the next wait.
        try { _interrupcion?.Cancel(); } catch (ObjectDisposedException) { } //  lo que se espera ya ha acabado
    }

    public event Action<string>? Aviso;

    /// <summary>
    /// Receives the shot number and the count of failures in a row. True retries the same shot,
    /// including its countdown; false or no handler cancels the session.
    /// </summary>
    public Func<int, int, Task<bool>>? AlFallarLaFoto { get; set; }

    /// <summary>
    /// Replaces the timed review in Caricatura and AiPhoto modes and receives the token that a redo
    /// cancels.
    /// </summary>
    public Func<CancellationToken, Task>? WaitForApproval { get; set; }

    public bool AwaitsApproval => Modo is ModoCaptura.Caricatura or ModoCaptura.AiPhoto && WaitForApproval != null;

    /// <summary>
    /// Returns true after processing and a print attempt. It returns false when the run is
    /// cancelled or a capture fails without a retry. A count below 1 is treated as 1.
    /// </summary>
    public async Task<bool> EjecutarAsync(int numeroDeFotos, bool destelloAntesDelDisparo, CancellationToken ct)
    {
        if (numeroDeFotos < 1) numeroDeFotos = 1;
        _fotos.Clear();
        _clips.Clear();
        _fallosSeguidos = 0;

        try
        {
            for (int i = 1; i <= numeroDeFotos; i++)
            {
                int segundos = SegundosDeCuentaAtras(i);
                if (await Interrumpible(cancelDeCuenta => CuentaAtrasAsync(segundos, cancelDeCuenta), ct))
                {
                    // Descartar returns the 1-based number of the removed photo, and the loop's
                    // i++ brings i back to it. With 2 photos, a redo in shot 3's countdown removes
                    // photo 2, sets i to 1, and reshoots shot 2.
                    i = Descartar() - 1;
                    continue;
                }

                if (destelloAntesDelDisparo) Destello?.Invoke();

                Cambiar(EstadoSesion.Capturando);

                string? ruta = EsGrabacion
                    ? await _acciones.GrabarAsync(Modo, i, ct)
                    : await _acciones.CapturarFotoAsync(i, ct);

                string? rutaTomada = ruta;
                if (rutaTomada is null)
                {
                    _fallosSeguidos++;
                    Aviso?.Invoke(EsGrabacion
                        ? TextosDelNucleo.T("Nuc_Sesion_NoGrabado", i)
                        : TextosDelNucleo.T("Nuc_Sesion_NoFoto", i));
                    bool reintentar = AlFallarLaFoto is not null
                        && await AlFallarLaFoto(i, _fallosSeguidos);
                    if (reintentar) { i--; continue; }
                    Cambiar(EstadoSesion.Cancelada);
                    return false;
                }

                _fallosSeguidos = 0;
                if (EsGrabacion)
                    _clips.Add(rutaTomada);
                else
                {
                    _fotos.Add(rutaTomada);
                    FotoTomada?.Invoke(i, rutaTomada);
                }

                // A redo during review discards the last photo in the same way. After shot 2,
                // _fotos.Count is 2, so i becomes 1 and shot 2 is taken again.
                if (AwaitsApproval || SegundosDeRevision > 0)
                {
                    Cambiar(EstadoSesion.Revisando);
                    TimeSpan revision = TimeSpan.FromSeconds(SegundosDeRevision);
                    Func<CancellationToken, Task> espera = AwaitsApproval
                        ? WaitForApproval!
                        : interrumpible => _reloj.EsperarAsync(revision, interrumpible);
                    if (await Interrumpible(espera, ct))
                        i = Descartar() - 1;
                }
            }

            Cambiar(EstadoSesion.Procesando);
            // Only photos are passed; clips are exposed through Clips.
            await _acciones.ProcesarAsync(_fotos, ct);

            Cambiar(EstadoSesion.Compartiendo);

            // A print failure other than cancellation only raises a warning, and the session still
            // returns true.
            try { await _acciones.ImprimirAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Aviso?.Invoke(TextosDelNucleo.T("Nuc_Sesion_NoImprime", ex.Message));
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            Cambiar(EstadoSesion.Cancelada);
            return false;
        }
    }

    /// <summary>
    /// Retakes one shot at the given index outside the main loop and does not touch _fotos; the
    /// caller gets the path. It returns null on cancellation or failure. A cancelled review still
    /// returns the photo, and approval is never awaited.
    /// </summary>
    public async Task<string?> RetomarAsync(int indice, bool destelloAntesDelDisparo, CancellationToken ct)
    {
        try { await CuentaAtrasAsync(SegundosDeCuentaAtras(indice), ct); }
        catch (OperationCanceledException)
        {
            Cambiar(EstadoSesion.Cancelada);
            return null;
        }

        if (destelloAntesDelDisparo) Destello?.Invoke();

        Cambiar(EstadoSesion.Capturando);
        string? foto;
        try { foto = await _acciones.CapturarFotoAsync(indice, ct); }
        catch (OperationCanceledException)
        {
            Cambiar(EstadoSesion.Cancelada);
            return null;
        }

        if (foto is null)
        {
            Aviso?.Invoke(TextosDelNucleo.T("Nuc_Sesion_NoFoto", indice));
            Cambiar(EstadoSesion.Cancelada);
            return null;
        }

        FotoTomada?.Invoke(indice, foto);
        int revision = SegundosDeRevision;
        if (revision > 0)
        {
            Cambiar(EstadoSesion.Revisando);
            try { await _reloj.EsperarAsync(TimeSpan.FromSeconds(revision), ct); }
            catch (OperationCanceledException) { }
        }

        return foto;
    }

    /// <summary>
    /// Returns true only when the wait was cancelled by a redo while the caller's token is still
    /// live. A caller cancellation rethrows to EjecutarAsync. The finally block clears the source
    /// so a later Rehacer finds nothing to cancel.
    /// </summary>
    private async Task<bool> Interrumpible(Func<CancellationToken, Task> espera, CancellationToken ct)
    {
        _rehacerPedido = false;
        _interrupcion = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await espera(_interrupcion.Token);
            return false;
        }
        catch (OperationCanceledException) when (_rehacerPedido && !ct.IsCancellationRequested)
        {
            return true;
        }
        finally
        {
            _interrupcion.Dispose();
            _interrupcion = null;
        }
    }

    /// <summary>
    /// Requires at least one photo, because RemoveAt(-1) throws; PuedeRehacer guards this. The
    /// event receives the 1-based number of the removed photo.
    /// </summary>
    private int Descartar()
    {
        int numero = _fotos.Count;
        _fotos.RemoveAt(numero - 1);
        FotoDescartada?.Invoke(numero);
        return numero;
    }

    /// <summary>
    /// For 3 seconds this fires 3, 2 and 1, each followed by a one-second wait, and then 0. With 0
    /// seconds only 0 fires.
    /// </summary>
    private async Task CuentaAtrasAsync(int segundos, CancellationToken ct)
    {
        Cambiar(EstadoSesion.CuentaAtras);
        int queda = segundos;
        while (queda > 0)
        {
            CuentaAtras?.Invoke(queda);
            await _reloj.EsperarAsync(TimeSpan.FromSeconds(1), ct);
            queda--;
        }
        CuentaAtras?.Invoke(0);
    }

    /// <summary>
    /// Passes through Finalizada on the way to Reposo so listeners see both states.
    /// </summary>
    public void Terminar()
    {
        Cambiar(EstadoSesion.Finalizada);
        Cambiar(EstadoSesion.Reposo);
    }

    /// <summary>
    /// Setting the current state again raises no event.
    /// </summary>
    private void Cambiar(EstadoSesion nuevo)
    {
        if (Estado == nuevo) return;
        Estado = nuevo;
        EstadoCambiado?.Invoke(nuevo);
    }

    /// <summary>
    /// Recordings, Caricatura, AiPhoto and Sticker take one shot, and Gif uses its own count with a
    /// minimum of 1. Other modes use the template count when it is positive, otherwise the Gif
    /// count, so with no template and a Gif count of 0 the result is 1.
    /// </summary>
    public static int FotosNecesarias(Plantilla? plantilla, ConfiguracionCaptura captura, ModoCaptura modo)
    {
        if (modo is ModoCaptura.Boomerang or ModoCaptura.Video) return 1;
        if (modo is ModoCaptura.Caricatura or ModoCaptura.AiPhoto or ModoCaptura.Sticker) return 1;
        if (modo == ModoCaptura.Gif) return Math.Max(1, captura.Gif.NumeroDeFotos);
        int numero = plantilla?.NumeroDeFotos ?? 0;
        return numero > 0 ? numero : Math.Max(1, captura.Gif.NumeroDeFotos);
    }
}
