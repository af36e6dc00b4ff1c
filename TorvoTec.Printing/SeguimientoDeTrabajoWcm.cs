using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TorvoTec.Printing;

/// <summary>En qué punto va un trabajo mandado a una impresora de la familia WCM.</summary>
public enum EtapaDelTrabajo
{
    /// <summary>El trabajo todavía no aparece en la cola de la impresora.</summary>
    Subiendo,

    /// <summary>La impresora tiene el fichero del trabajo.</summary>
    Recibido,

    /// <summary>El trabajo ha pasado de la cola a la impresora.</summary>
    Enviado,

    /// <summary>El trabajo está en la cola y se está imprimiendo.</summary>
    Imprimiendo,

    /// <summary>Todas las copias del trabajo han pasado en la cola a su última fase.</summary>
    Terminando,

    /// <summary>El contador de la impresora ha avanzado tantas copias como tiene el trabajo.</summary>
    Listo,

    /// <summary>La impresora se ha quedado sin papel con el trabajo a medias.</summary>
    PapelAcabado,
}

/// <summary>Una observación del trabajo en una impresora de la familia WCM: la etapa ya interpretada y, si la hay, la
/// incidencia que anuncia la impresora.</summary>
public sealed record AvanceDelTrabajo(EtapaDelTrabajo Etapa, string? Incidencia = null);

/// <summary>Sigue un trabajo en una impresora de la familia WCM a través de su Hub: negocia por HTTP
/// («/UiHub/negotiate»), se conecta por WebSocket, pide el estado de las impresoras cada dos segundos y avisa de cada
/// avance hasta que el trabajo está listo o se agota el tiempo.</summary>
public static class SeguimientoDeTrabajoWcm
{
    /// <summary>Separador de mensajes del protocolo del Hub.</summary>
    private const char Separador = '\u001E';

    /// <summary>Tamaño máximo de un mensaje recibido; uno mayor corta el seguimiento.</summary>
    private const int TamanoMaximoDeMensaje = 1048576;

    /// <summary>
    /// The tracking limit is two minutes plus 75 seconds per copy, with at least one copy counted.
    /// For example, 3 copies give 2 min + 225 s = 5 min 45 s.
    /// </summary>
    private static readonly TimeSpan LimiteBase = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan LimitePorCopia = TimeSpan.FromSeconds(75);

    /// <summary>Arranca la observación en segundo plano y avisa a <paramref name="alAvanzar"/> con cada avance del trabajo.
    /// No bloquea nunca.</summary>
    /// <param name="sello">Nombre del trabajo que este programa mandó.</param>
    public static void Iniciar(string? host, string sello, int copias, Action<AvanceDelTrabajo> alAvanzar)
    {
        // Without a host nothing starts and alAvanzar is never called.
        if (string.IsNullOrWhiteSpace(host)) return;
        // This runs detached, so any failure ends up in the log as the exception type only. An
        // OutOfMemoryException is not caught here.
        _ = Task.Run(async () =>
        {
            using CancellationTokenSource limite = new(LimiteBase + LimitePorCopia * Math.Max(1, copias));
            try { await SeguirAsync(host!.Trim(), sello, Math.Max(1, copias), alAvanzar, limite.Token); }
            catch (Exception e) when (e is not OutOfMemoryException)
            { RegistroDeImpresoras.Anotar("WCM: sin seguimiento del trabajo (" + e.GetType().Name + ")."); }
        });
    }

    /// <summary>Negocia con el Hub y vigila el trabajo hasta que está listo, se cierra la conexión o se cancela.</summary>
    public static async Task SeguirAsync(string host, string sello, int copias,
        Action<AvanceDelTrabajo> alAvanzar, CancellationToken ct)
    {
        // The interpreter gets the sello with the "foto_" prefix and the copy count, already
        // raised to at least one.
        InterpreteDelHubWcm interprete = new("foto_" + sello, copias);

        using HttpClient cliente = new() { Timeout = TimeSpan.FromSeconds(5) };
        using HttpResponseMessage respuesta = await cliente.PostAsync("http://" + host + "/UiHub/negotiate?negotiateVersion=1",
            content: null, ct);
        respuesta.EnsureSuccessStatusCode();
        string json = await respuesta.Content.ReadAsStringAsync(ct);
        using JsonDocument negociado = JsonDocument.Parse(json);
        // El token si la impresora lo da; si no, el identificador de la conexión.
        string? id = negociado.RootElement.TryGetProperty("connectionToken", out JsonElement token) ? token.GetString()
            : negociado.RootElement.TryGetProperty("connectionId", out JsonElement conexionId) ? conexionId.GetString() : null;
        // With neither a token nor an id there is nothing to connect to, so tracking ends without
        // any notice.
        if (string.IsNullOrEmpty(id)) return;

        ClientWebSocket socket = new();
        try
        {
            using (CancellationTokenSource conexion = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                conexion.CancelAfter(TimeSpan.FromSeconds(5));
                await socket.ConnectAsync(new Uri("ws://" + host + "/UiHub?id=" + Uri.EscapeDataString(id)), conexion.Token);
            }
            // The handshake must be the first message. GetPrinters requests are only sent once its
            // answer arrives.
            await EnviarAsync(socket, "{\"protocol\":\"json\",\"version\":1}", ct); // EL APRETÓN
            int invocacion = 0;
            Task PedirAsync() => EnviarAsync(socket, JsonSerializer.Serialize(new
            {
                type = 1,
                invocationId = $"{++invocacion}",
                target = "GetPrinters",
                arguments = Array.Empty<object>(),
            }), ct);

            // This starts completed so the finally can wait on it even if the handshake is never
            // answered.
            Task consulta = Task.CompletedTask;
            byte[] buffer = new byte[16384];
            StringBuilder pendiente = new();
            try
            {
                while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    // One WebSocket message may arrive in several frames; they pile up in
                    // pendiente until EndOfMessage.
                    WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    pendiente.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    // Past 1 MiB of accumulated text, tracking stops with no notice. The finally
                    // still closes the socket.
                    if (pendiente.Length > TamanoMaximoDeMensaje) return;
                    if (!r.EndOfMessage) continue;

                    // One message may carry several hub messages, each ended by the separator. The
                    // trailing empty piece is dropped.
                    foreach (string fragmento in pendiente.ToString().Split(Separador,
                                 StringSplitOptions.RemoveEmptyEntries))
                    {
                        using JsonDocument documento = JsonDocument.Parse(fragmento);
                        JsonElement mensaje = documento.RootElement;
                        if (InterpreteDelHubWcm.EsRespuestaDelApreton(mensaje))
                        {
                            // Aceptado el apretón: se pide el estado ya y luego cada dos segundos.
                            await PedirAsync();
                            consulta = ConsultarCadaDosSegundosAsync(PedirAsync, ct);
                            continue;
                        }

                        if (interprete.Procesar(mensaje) is not { } avance) continue;
                        RegistroDeImpresoras.Anotar($"WCM: trabajo {sello}: {avance.Etapa}"
                            + (avance.Incidencia is null ? "" : $" ({avance.Incidencia})") + ".");
                        alAvanzar(avance);
                        // Listo is the last stage, so tracking stops here and the finally closes
                        // the connection.
                        if (avance.Etapa == EtapaDelTrabajo.Listo) return;
                    }
                    // This is cleared only once the whole message was handled, so a message split
                    // across frames is parsed as one.
                    pendiente.Clear();
                }
            }
            finally
            {
                // Closing uses no token, so it still runs after ct was cancelled. Errors while
                // closing are ignored.
                try { if (socket.State == WebSocketState.Open) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
                // Se da un segundo a la consulta periódica para terminar; su resultado ya no interesa.
                await consulta.WaitAsync(TimeSpan.FromSeconds(1)).ContinueWith(_ => { });
            }
        }
        finally { socket?.Dispose(); }
    }

    /// <summary>Pide el estado cada dos segundos mientras la conexión viva.</summary>
    private static async Task ConsultarCadaDosSegundosAsync(Func<Task> pedir, CancellationToken ct)
    {
        // These exceptions mean the socket or the observation is over, so the task ends quietly
        // instead of faulted.
        try
        {
            using PeriodicTimer reloj = new(TimeSpan.FromSeconds(2));
            while (await reloj.WaitForNextTickAsync(ct)) await pedir();
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException or InvalidOperationException)
        { /* Se terminó la conexión o la observación: ya no hay nada que pedir. */ }
    }

    /// <summary>Manda un mensaje terminado en <see cref="Separador"/>.</summary>
    private static Task EnviarAsync(ClientWebSocket socket, string json, CancellationToken ct)
        => socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json + Separador)), WebSocketMessageType.Text, true, ct);
}
