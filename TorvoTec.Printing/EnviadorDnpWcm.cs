namespace TorvoTec.Printing;

using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

/// <summary>Sube una tira a una DNP WCM por SFTP a su carpeta bajo la raíz <c>prints</c>.</summary>
public sealed partial class EnviadorDnpWcm
{
    /// <summary>Tiempo sin envíos antes de cerrar la sesión guardada, si no se indica otro.</summary>
    private static readonly TimeSpan EsperaDeInactividadPorDefecto = TimeSpan.FromSeconds(60);

    /// <summary>Carpeta raíz dentro de la cuenta del WCM.</summary>
    public const string CarpetaRaiz = "prints";

    /// <summary>Usuario de fábrica de la WCM.</summary>
    public const string UsuarioDeFabrica = "dnpwcm";

    /// <summary>Contraseña de fábrica de la WCM (por defecto).</summary>
    public const string ContrasenaDeFabrica = "dnp12345";

    /// <summary>Sufijo del fichero mientras se sube; al terminar se renombra al nombre final.</summary>
    private const string SufijoDeSubida = ".tmp";

    /// <summary>Modelos, tal como llevan la carpeta.</summary>
    public static readonly string[] Modelos = ["DS620", "DS820", "QW410", "DS-RX1HS", "DS40", "DS80"];

    /// <summary>Tamaños habituales.</summary>
    public static readonly string[] Formatos = ["2x6", "4x6", "4.5x8", "5x7", "6x8"];

    /// <summary>Espera para conectar con el puerto de la WCM.</summary>
    private static readonly TimeSpan EsperaDeConexion = TimeSpan.FromSeconds(5);

    /// <summary>Cada operación SFTP (crear, subir, borrar, prueba) tiene su propio límite.</summary>
    private static readonly TimeSpan EsperaDeOperacion = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Injection points for the TCP probe, the SFTP factory and the clock. The constructor fills in
    /// the real ones when null.
    /// </summary>
    private readonly Func<string, int, TimeSpan, CancellationToken, Task<bool>> _sondeoTcp;
    private readonly Func<AjustesDnpWcm, string, ISesionSftp> _abrirSftp;
    private readonly Func<DateTimeOffset> _reloj;

    /// <summary>Mantener el canal SSH entre imágenes en vez de pagar la conexión en cada envío.</summary>
    private readonly bool _reutilizarSesion;

    /// <summary>Tiempo sin ningún envío antes de cerrar el canal SSH guardado; por defecto <see cref="EsperaDeInactividadPorDefecto"/>.</summary>
    private readonly TimeSpan _esperaDeInactividad;

    /// <summary>Candado del canal SSH guardado entre envíos: guardado y cierre por temporizador corren en hilos distintos; <see cref="_generacionSesion"/> evita que se pisen.</summary>
    private readonly object _cerrojoCache = new();
    /// <summary>
    /// Read and written only under _cerrojoCache.
    /// </summary>
    private ISesionSftp? _sesionCacheada;

    /// <summary>Firma de los ajustes de la sesión guardada: si cambian, se abre otra.</summary>
    private string? _firmaSesionCacheada;

    /// <summary>Temporizador que cierra el canal guardado al cumplirse la espera de inactividad; se reprograma en cada envío.</summary>
    private Timer? _temporizadorDeCierre;

    /// <summary>Sube en cada entrega o retirada del canal: un <see cref="Timer"/> en vuelo no se puede parar y cerraría la sesión si no comprobara que sigue tocando.</summary>
    private long _generacionSesion;

    /// <summary>Envío sin sesión guardada: cada envío abre y cierra la suya.</summary>
    public EnviadorDnpWcm() : this(null, null)
    {
    }

    /// <summary>Envío con sesión guardada si <paramref name="reutilizarSesion"/>: las tiras seguidas evitan el arranque SSH de cada una.</summary>
    public EnviadorDnpWcm(bool reutilizarSesion) : this(null, null, null, reutilizarSesion)
    {
    }

    /// <param name="sondeoTcp">Prueba de que el puerto contesta; nula, sonda real.</param>
    /// <param name="abrirSftp">Abre el canal SFTP; nula, <c>Renci.SshNet</c>.</param>
    /// <param name="reloj">Hora que sella los nombres de archivo; nula, <see cref="DateTimeOffset.Now"/>.</param>
    /// <param name="reutilizarSesion">Guarda el canal entre imágenes (<see cref="EnviadorDnpWcm(bool)"/>) en vez de abrir y cerrar uno por imagen.</param>
    /// <param name="esperaDeInactividad">Tiempo sin envíos antes de soltar el canal guardado; nula, <see cref="EsperaDeInactividadPorDefecto"/>.</param>
    public EnviadorDnpWcm(
        Func<string, int, TimeSpan, CancellationToken, Task<bool>>? sondeoTcp,
        Func<AjustesDnpWcm, string, ISesionSftp>? abrirSftp,
        Func<DateTimeOffset>? reloj = null,
        bool reutilizarSesion = false,
        TimeSpan? esperaDeInactividad = null)
    {
        _sondeoTcp = sondeoTcp ?? SondearTcpAsync;
        _abrirSftp = abrirSftp ?? (static (ajustes, contrasena) => new SesionSftpSshNet(ajustes, contrasena));
        _reloj = reloj ?? (static () => DateTimeOffset.Now);
        _reutilizarSesion = reutilizarSesion;
        _esperaDeInactividad = esperaDeInactividad ?? EsperaDeInactividadPorDefecto;
    }

    /// <summary>Envía una tira a la WCM, subiéndola tantas veces como indiquen <paramref name="copias"/>; <paramref name="copiasYaEnviadas"/> saltea las que ya llegaron antes de cortarse la impresión.</summary>
    /// <param name="cancelacion">Se comprueba entre copias, no a media transferencia.</param>
    public ResultadoDeEnvio Enviar(string rutaDeImagen, AjustesDnpWcm ajustes, string contrasena, int copias = 1, int copiasYaEnviadas = 0, Action<int>? alSubirCopia = null, CancellationToken cancelacion = default, Action<string>? alEmpezar = null)
    {
        // The upload goes to the temporary name and is renamed afterwards, so the final name
        // appears only once the upload is complete. The source file is reopened on every call, so
        // each copy and each retry reads from the start.
        void SubirYRenombrar(ISesionSftp destinoSesion, string temporal, string destino)
        {
            using (FileStream origen = File.OpenRead(rutaDeImagen))
            {
                destinoSesion.Subir(origen, temporal);
            }

            destinoSesion.Renombrar(temporal, destino);
        }

        // copias of zero or less counts as one. With copias 3 and copiasYaEnviadas 5, enviadas is
        // 3, and the method returns success without connecting.
        int total = Math.Max(1, copias);
        int enviadas = Math.Clamp(copiasYaEnviadas, 0, total);

        // All checks below run before any connection. On failure they report enviadas unchanged.
        string? invalidos = MotivoDeAjustesInvalidos(ajustes);
        if (invalidos is not null)
        {
            return new ResultadoDeEnvio(false, enviadas, invalidos);
        }

        if (string.IsNullOrEmpty(contrasena))
        {
            return new ResultadoDeEnvio(false, enviadas, TextosDelNucleo.T("NImp_ContrasenaAusente"));
        }

        if (!File.Exists(rutaDeImagen) || new FileInfo(rutaDeImagen).Length == 0)
        {
            return new ResultadoDeEnvio(false, enviadas, TextosDelNucleo.T("NImp_FicheroNoExiste", rutaDeImagen));
        }

        string? extension = ExtensionDeImagen(rutaDeImagen);
        if (extension is null)
        {
            return new ResultadoDeEnvio(false, enviadas, TextosDelNucleo.T("NImp_SoloPngJpeg"));
        }

        // Runs after the checks above, so bad settings still fail even when no copies remain.
        if (enviadas >= total)
        {
            return new ResultadoDeEnvio(true, enviadas, null); // ya están todas
        }

        var cronometro = Stopwatch.StartNew();
        RegistroDeImpresoras.Anotar(
            $"WCM {ajustes.Servidor}:{ajustes.Puerto}: enviando {Path.GetFileName(rutaDeImagen)} " +
            $"a {CarpetaRemota(ajustes)}, copias {enviadas + 1}-{total} de {total}.");
        ISesionSftp? sesion = null;
        bool terminado = false;
        try
        {
            (sesion, bool reutilizada) = ObtenerSesion(ajustes, contrasena);
            RegistroDeImpresoras.Anotar(reutilizada ? "WCM: sesión SFTP reutilizada." : $"WCM: sesión SFTP abierta en {cronometro.ElapsedMilliseconds} ms.");
            string carpeta = CarpetaRemota(ajustes);
            // One stamp for the whole call. Its copies differ only in the _NN suffix, and
            // alEmpezar receives that same stamp.
            DateTimeOffset marca = _reloj();
            alEmpezar?.Invoke(Sello(marca));

            bool recienAbierta = true;
            // Resumes after the copies already sent. With total 3 and enviadas 1, copies 2 and 3
            // are uploaded.
            for (int copia = enviadas + 1; copia <= total; copia++)
            {
                // Cancellation is checked only here, between copies. It is caught below and
                // reports the copies finished so far.
                cancelacion.ThrowIfCancellationRequested();
                string destino = carpeta + "/" + NombreDeFichero(marca, extension, copia, total);
                string temporal = destino + SufijoDeSubida;
                long inicio = cronometro.ElapsedMilliseconds;
                try
                {
                    SubirYRenombrar(sesion, temporal, destino);
                }
                catch (Exception ex) when (reutilizada && recienAbierta && EsErrorDeConexion(ex))
                {
                    // El canal guardado ya estaba cerrado: se abre otro y se reintenta.
                    RegistroDeImpresoras.Anotar(
                        $"WCM: la sesión reutilizada estaba cerrada ({ex.GetType().Name}); se abre otra y se reintenta.");
                    // The retry happens at most once: only on the first upload of a reused
                    // session, and only for connection-class errors. A session opened in this call
                    // is never retried. The temporary file is cleared through the old channel
                    // first.
                    BorrarSinFallar(sesion, temporal);
                    // Dropping the cached session makes ObtenerSesion open a new one instead of
                    // handing back the same broken channel.
                    DescartarSesionCacheada();
                    (sesion, reutilizada) = ObtenerSesion(ajustes, contrasena);
                    try
                    {
                        SubirYRenombrar(sesion, temporal, destino);
                    }
                    catch
                    {
                        // An exception thrown inside this catch skips the sibling catch below and
                        // goes straight to the outer handlers.
                        BorrarSinFallar(sesion, temporal);
                        throw;
                    }
                }
                catch
                {
                    BorrarSinFallar(sesion, temporal);
                    throw;
                }

                recienAbierta = false; // las siguientes son la segunda subida de esta sesión: ya no se reintenta aparte
                // A copy is counted only after its rename succeeds.
                enviadas = copia;
                RegistroDeImpresoras.Anotar($"WCM: copia {copia}/{total} subida en {cronometro.ElapsedMilliseconds - inicio} ms.");
                alSubirCopia?.Invoke(enviadas);
            }

            // Stays false on cancellation or error, so finally discards the cached session in both
            // cases.
            terminado = true;
            RegistroDeImpresoras.Anotar($"WCM: envío terminado en {cronometro.ElapsedMilliseconds} ms.");
            return new ResultadoDeEnvio(true, enviadas, null);
        }
        catch (OperationCanceledException)
        {
            RegistroDeImpresoras.Anotar($"WCM: envío cancelado tras {enviadas} copia(s) ({cronometro.ElapsedMilliseconds} ms).");
            return new ResultadoDeEnvio(false, enviadas, TextosDelNucleo.T("NImp_EnvioCancelado"));
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            // IOException/UnauthorizedAccessException entran también: archivo bloqueado o ruta inválida se devuelven como fallo del envío.
            RegistroDeImpresoras.Anotar($"WCM: fallo tras {enviadas} copia(s) en {cronometro.ElapsedMilliseconds} ms: {ex.GetType().Name}: {ex.Message}");
            return new ResultadoDeEnvio(false, enviadas, Motivo(ex, ajustes));
        }
        finally
        {
            if (sesion is not null)
            {
                LiberarSesion(sesion, conError: !terminado);
            }
        }
    }

    /// <summary>Mira si la WCM del <paramref name="ajustes"/> contesta, sin subir nada; <see langword="null"/> si conecta.</summary>
    public ResultadoDeEnvio ComprobarConexion(AjustesDnpWcm ajustes, string contrasena)
    {
        string? invalidos = MotivoDeAjustesInvalidos(ajustes);
        if (invalidos is not null)
        {
            return new ResultadoDeEnvio(false, 0, invalidos);
        }

        if (string.IsNullOrEmpty(contrasena))
        {
            return new ResultadoDeEnvio(false, 0, TextosDelNucleo.T("NImp_ContrasenaAusente"));
        }

        try
        {
            // Con sesión guardada, el canal queda abierto: el envío siguiente no paga el arranque SSH.
            ISesionSftp sesion = ObtenerSesion(ajustes, contrasena).Sesion;
            LiberarSesion(sesion, conError: false);
            // null means the connection worked.
            return null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException becomes a failure result here.
            RegistroDeImpresoras.Anotar($"WCM {ajustes.Servidor}:{ajustes.Puerto}: sin conexión antes de imprimir ({ex.GetType().Name}).");
            return new ResultadoDeEnvio(false, 0, Motivo(ex, ajustes));
        }
    }

    /// <summary>Devuelve la sesión a usar y si es la guardada de antes (abrir y conectar fuera del candado <see cref="_cerrojoCache"/>); sin guardado, una sesión nueva.</summary>
    private (ISesionSftp Sesion, bool Reutilizada) ObtenerSesion(AjustesDnpWcm ajustes, string contrasena)
    {
        if (_reutilizarSesion)
        {
            lock (_cerrojoCache)
            {
                ISesionSftp? guardada = _sesionCacheada;
                // The signature covers only server, port and user. Changing the password alone
                // keeps using the stored session.
                if (guardada is not null && _firmaSesionCacheada == FirmaDe(ajustes) && EstaConectadaSinFallar(guardada))
                {
                    // Bumping the generation makes a close timer armed by an earlier release do
                    // nothing while this send uses the session.
                    _generacionSesion++;
                    return (guardada, true);
                }

                // Runs while the lock is held, so a stale or dropped session is closed before a
                // new one is opened.
                DescartarSesionCacheadaSinCerrojo();
            }
        }

        // Opening and connecting happen outside the lock, so a slow SSH handshake does not block
        // the close timer.
        ISesionSftp nueva = _abrirSftp(ajustes, contrasena);
        try
        {
            nueva.Conectar();
        }
        catch
        {
            // If connecting fails, nothing has been cached yet, so the session is disposed here.
            nueva.Dispose();
            throw;
        }

        if (_reutilizarSesion)
        {
            lock (_cerrojoCache)
            {
                _sesionCacheada = nueva;
                _firmaSesionCacheada = FirmaDe(ajustes);
                _generacionSesion++;
            }
        }

        return (nueva, false);
    }

    /// <summary>Servidor, puerto y usuario de la sesión: si cambia uno, la sesión guardada ya no sirve.</summary>
    private static string FirmaDe(AjustesDnpWcm ajustes) => $"{ajustes.Servidor}:{ajustes.Puerto}:{ajustes.Usuario}";

    /// <summary>Guarda el canal para el próximo envío con un tiempo en reposo detrás; con <paramref name="conError"/> o sin guardado, se libera de una.</summary>
    private void LiberarSesion(ISesionSftp sesion, bool conError)
    {
        // Without reuse, every session ends here.
        if (!_reutilizarSesion)
        {
            sesion.Dispose();
            return;
        }

        if (conError)
        {
            DescartarSesionCacheada();
            return;
        }

        lock (_cerrojoCache)
        {
            // If the stored session was replaced or discarded meanwhile, this call leaves it
            // alone.
            if (!ReferenceEquals(_sesionCacheada, sesion))
            {
                return; // la sesión cayó entre el envío y aquí: el siguiente abrirá la suya
            }

            // One-shot timer tied to the current generation. Disposing the previous timer cannot
            // stop a callback that is already running, which is why the generation check exists.
            long generacion = _generacionSesion;
            _temporizadorDeCierre?.Dispose();
            _temporizadorDeCierre = new Timer(
                _ => DescartarSiGeneracionCoincide(generacion),
                null,
                _esperaDeInactividad,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Cierre por temporizador: no hace nada si la generación cambió (un envío tomó la sesión entretanto).</summary>
    private void DescartarSiGeneracionCoincide(long generacion)
    {
        lock (_cerrojoCache)
        {
            // Any hand-out or discard since the timer was armed changes the generation, which
            // turns this call into a no-op.
            if (_generacionSesion == generacion)
            {
                DescartarSesionCacheadaSinCerrojo();
            }
        }
    }

    /// <summary>Cierra el canal guardado y su temporizador, tomando el candado.</summary>
    private void DescartarSesionCacheada()
    {
        lock (_cerrojoCache)
        {
            DescartarSesionCacheadaSinCerrojo();
        }
    }

    /// <summary>Desmonte con el candado ya tomado; <see cref="_generacionSesion"/> sigue y deja atrás cualquier temporizador que todavía no haya disparado.</summary>
    private void DescartarSesionCacheadaSinCerrojo()
    {
        // The generation increases even when nothing is cached, so every pending timer is left
        // behind.
        _generacionSesion++;
        _temporizadorDeCierre?.Dispose();
        _temporizadorDeCierre = null;

        ISesionSftp? sesion = _sesionCacheada;
        if (sesion is null)
        {
            return;
        }

        try
        {
            sesion.Dispose();
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            // El canal ya iba roto al descartarse: se suelta igual.
        }

        _sesionCacheada = null;
        _firmaSesionCacheada = null;
    }

    /// <summary>Preguntar si sigue conectada puede lanzar al haberse cerrado el socket; en ese caso cuenta como desconectada.</summary>
    private static bool EstaConectadaSinFallar(ISesionSftp sesion)
    {
        try
        {
            return sesion.EstaConectada;
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            return false;
        }
    }

    /// <summary>Prueba a fondo: TCP → SFTP con las credenciales → carpeta raíz → carpeta de cada papel, solo lectura.</summary>
    public async Task<ResultadoDePrueba> ProbarAsync(AjustesDnpWcm ajustes, string contrasena, CancellationToken cancelacion = default)
    {
        ResultadoDePrueba resultado = await ProbarSinAnotarAsync(ajustes, contrasena, cancelacion);
        RegistroDeImpresoras.Anotar($"WCM {ajustes.Servidor}:{ajustes.Puerto}: prueba {(resultado.Correcto ? "correcta" : "fallida")}: " + resultado.Motivo);
        return resultado;
    }

    /// <summary>La prueba sin anotar su resultado final.</summary>
    private async Task<ResultadoDePrueba> ProbarSinAnotarAsync(AjustesDnpWcm ajustes, string contrasena, CancellationToken cancelacion)
    {
        string? invalidos = MotivoDeAjustesInvalidos(ajustes);
        if (invalidos is not null)
        {
            return new ResultadoDePrueba(false, invalidos);
        }

        if (string.IsNullOrEmpty(contrasena))
        {
            return new ResultadoDePrueba(false, TextosDelNucleo.T("NImp_FaltaContrasena"));
        }

        var reloj = Stopwatch.StartNew();
        RegistroDeImpresoras.Anotar($"WCM {ajustes.Servidor}:{ajustes.Puerto}: probando (modelo {ajustes.Modelo}, papel {NormalizarFormato(ajustes.Formato)}).");
        // The short TCP probe runs first so that "no answer" is reported separately from SFTP or
        // login failures.
        if (!await _sondeoTcp(ajustes.Servidor, ajustes.Puerto, EsperaDeConexion, cancelacion))
        {
            RegistroDeImpresoras.Anotar($"WCM: nadie contesta en el puerto {ajustes.Puerto} ({reloj.ElapsedMilliseconds} ms).");
            return new ResultadoDePrueba(false, TextosDelNucleo.T("NImp_SinRespuesta", ajustes.Servidor, ajustes.Puerto));
        }

        RegistroDeImpresoras.Anotar($"WCM: el puerto {ajustes.Puerto} contesta ({reloj.ElapsedMilliseconds} ms); abriendo SFTP.");
        // Una carpeta por cada papel de los ajustes.
        List<string> carpetas = [.. ajustes.Papeles().Select(papel => { AjustesDnpWcm copia = ajustes.Copia(); copia.Formato = papel; return CarpetaRemota(copia); })];
        ISesionSftp? abierta = null;
        try
        {
            // The SFTP calls block, so they run on the pool. The token only stops the work from
            // starting; once running, the test finishes on its own.
            return await Task.Run(() =>
            {
                using ISesionSftp sesion = _abrirSftp(ajustes, contrasena);
                // Kept so the catch can still read the fingerprint the server presented after the
                // connection failed. This test session is never cached.
                abierta = sesion;
                sesion.Conectar();
                RegistroDeImpresoras.Anotar($"WCM: SFTP abierto con usuario y contraseña ({reloj.ElapsedMilliseconds} ms).");
                // Read-only: only existence is checked, nothing is written.
                if (!sesion.Existe(CarpetaRaiz))
                {
                    return new ResultadoDePrueba(false, TextosDelNucleo.T("NImp_SinCarpetaRaiz", ajustes.Servidor, CarpetaRaiz));
                }

                foreach (string carpeta in carpetas)
                {
                    if (!sesion.Existe(carpeta))
                    {
                        return new ResultadoDePrueba(false, TextosDelNucleo.T("NImp_SinCarpetaModelo", carpeta));
                    }
                }

                RegistroDeImpresoras.Anotar($"WCM: carpetas {string.Join(", ", carpetas)} encontradas ({reloj.ElapsedMilliseconds} ms).");
                return new ResultadoDePrueba(true, TextosDelNucleo.T("NImp_Conectado", string.Join(", ", carpetas)), false, sesion.HuellaVista);
            }, cancelacion);
        }
        catch (OperationCanceledException)
        {
            return new ResultadoDePrueba(false, TextosDelNucleo.T("NImp_PruebaCancelada"));
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            RegistroDeImpresoras.Anotar($"WCM: {ex.GetType().Name} a los {reloj.ElapsedMilliseconds} ms: {ex.Message}");
            // Si se guardó una huella y el servidor presentó otra, se avisa de eso.
            if (!string.IsNullOrEmpty(ajustes.HuellaDelServidor) && abierta?.HuellaVista is { } huella && huella != ajustes.HuellaDelServidor)
            {
                return new ResultadoDePrueba(false, TextosDelNucleo.T("NImp_HuellaDistinta", ajustes.Servidor));
            }

            // The third value is true only when the login was rejected.
            return new ResultadoDePrueba(false, Motivo(ex, ajustes), ex is SshAuthenticationException);
        }
    }

    /// <summary>Solo mira que el puerto del WCM contesta, sin identificarse; sin servidor en los ajustes devuelve <see langword="false"/>.</summary>
    public async Task<bool> RespondeAsync(AjustesDnpWcm ajustes, CancellationToken cancelacion = default)
    {
        if (string.IsNullOrWhiteSpace(ajustes.Servidor))
        {
            return false;
        }

        return await _sondeoTcp(ajustes.Servidor, ajustes.Puerto, EsperaDeConexion, cancelacion);
    }

    /// <summary>Puerta de enlace IPv4 de la primera Wi-Fi activa que tenga una o, si no hay, de la primera red por cable; <see langword="null"/> si no hay ninguna. <paramref name="anotar"/> indica si se deja constancia en el registro.</summary>
    public static string? DetectarIpDelWcm(bool anotar = true)
    {
        System.Net.IPAddress? suelta = null;
        foreach (System.Net.NetworkInformation.NetworkInterface interfaz in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only interfaces that are up and are Ethernet or Wi-Fi count.
            if (interfaz.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                || interfaz.NetworkInterfaceType is not
                   (System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211))
            {
                continue;
            }

            // First IPv4 gateway other than 0.0.0.0.
            System.Net.IPAddress? puerta = interfaz.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any));
            if (puerta is null)
            {
                continue;
            }

            if (interfaz.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
            {
                if (anotar)
                {
                    RegistroDeImpresoras.Anotar($"WCM: candidato {puerta} (puerta de enlace del Wi-Fi «{interfaz.Name}»); falta comprobar que sea un WCM.");
                }

                // A Wi-Fi gateway wins at once, even if a wired one was found earlier.
                return puerta.ToString(); // el WCM arma su propia red Wi-Fi: esta sí es suya
            }

            suelta ??= puerta; // el cable queda de respaldo si ninguna Wi-Fi tiene puerta de enlace
        }

        if (anotar)
        {
            RegistroDeImpresoras.Anotar(suelta is null
                ? "WCM: ninguna red con puerta de enlace; el equipo no está conectado a la red del WCM."
                : $"WCM: sin Wi-Fi con puerta de enlace; candidato {suelta} por cable, falta comprobar que sea un WCM.");
        }

        return suelta?.ToString();
    }

    /// <summary>Carpeta remota del papel y el modelo de los ajustes: <c>prints/s{papel}/{modelo}</c>.</summary>
    public static string CarpetaRemota(AjustesDnpWcm ajustes)
    {
        // Formato "6x4" and Modelo " DS620 " give "prints/s4x6/DS620".
        return $"{CarpetaRaiz}/s{NormalizarFormato(ajustes.Formato)}/{ajustes.Modelo.Trim()}";
    }

    /// <summary>Sello de fecha y hora, con milisegundos, que lleva el nombre de cada foto.</summary>
    public static string Sello(DateTimeOffset marca) => marca.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);

    /// <summary>«foto_SELLO.png», o «foto_SELLO_NN.png» con <paramref name="copias"/> de más de una, para que cada copia tenga su nombre.</summary>
    public static string NombreDeFichero(DateTimeOffset marca, string extension, int copia, int copias)
    {
        string sello = Sello(marca);
        // Copy 2 of 3 gives "_02", and copy 100 gives "_100". A single copy has no suffix.
        string repeticion = copias > 1 ? $"_{copia:00}" : string.Empty;
        return $"foto_{sello}{repeticion}.{extension}";
    }

    /// <summary>Sesión SFTP real sobre <c>Renci.SshNet</c>; rechaza la conexión si la huella del servidor no es la guardada.</summary>
    private sealed class SesionSftpSshNet : ISesionSftp
    {
        private readonly SftpClient _cliente;

        public SesionSftpSshNet(AjustesDnpWcm ajustes, string contrasena)
        {
            var conexion = new ConnectionInfo(
                ajustes.Servidor.Trim(),
                ajustes.Puerto,
                ajustes.Usuario.Trim(),
                new PasswordAuthenticationMethod(ajustes.Usuario.Trim(), contrasena))
            {
                // Timeout limits the connection. OperationTimeout limits each SFTP call.
                Timeout = EsperaDeConexion,
            };
            _cliente = new SftpClient(conexion) { OperationTimeout = EsperaDeOperacion };
            string? esperada = ajustes.HuellaDelServidor;
            // Registered before Connect. HuellaVista is recorded even when the key is rejected.
            // With no stored fingerprint, the key is only recorded.
            _cliente.HostKeyReceived += (_, e) =>
            {
                HuellaVista = e.FingerPrintSHA256;
                // The comparison is ordinal, so the case must match exactly.
                if (!string.IsNullOrEmpty(esperada) && !string.Equals(esperada, e.FingerPrintSHA256, StringComparison.Ordinal))
                {
                    e.CanTrust = false;
                    RegistroDeImpresoras.Anotar("WCM: la clave del servidor no es la del WCM guardado; se rechaza la conexión.");
                }
            };
        }

        /// <summary>Huella SHA-256 que presentó el servidor al conectar.</summary>
        public string? HuellaVista { get; private set; }

        public bool EstaConectada => _cliente.IsConnected;

        public void Conectar() => _cliente.Connect();

        public bool Existe(string ruta) => _cliente.Exists(ruta);

        /// <summary>
        /// Overwrite is on, so a leftover temporary file with the same name is replaced.
        /// </summary>
        public void Subir(Stream contenido, string ruta) => _cliente.UploadFile(contenido, ruta, true);

        public void Renombrar(string origen, string destino) => _cliente.RenameFile(origen, destino);

        public void Borrar(string ruta) => _cliente.DeleteFile(ruta);

        public void Dispose()
        {
            try
            {
                // Disconnect runs only while connected, and its connection errors are ignored. The
                // client is always disposed afterwards.
                if (_cliente.IsConnected)
                {
                    _cliente.Disconnect();
                }
            }
            catch (Exception ex) when (ex is SshException or System.Net.Sockets.SocketException or IOException)
            {
                // La conexión ya estaba rota: se libera igual.
            }

            _cliente.Dispose();
        }
    }
}
