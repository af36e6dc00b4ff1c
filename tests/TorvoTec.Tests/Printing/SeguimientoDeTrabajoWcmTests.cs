/*
 * Follows a WCM print job through its hub's JSON messages. The first test runs a local
 * HttpListener as the hub: it serves negotiate, the websocket handshake and the GetPrinters
 * completion, then a scripted run of Printers and PrintQueue messages. It checks the stages that
 * SeguirAsync reports. A theory feeds InterpreteDelHubWcm short message scripts to pin its rules,
 * and the last theory maps WCM fault strings to their texts.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using TorvoTec.Core.Idiomas;
using TorvoTec.Printing;

namespace TorvoTec.Tests.Printing;

public class SeguimientoDeTrabajoWcmTests
{
    private const string Sello = "20260102030405006";

    /// <summary>
    /// Builds a PrintQueue message with one entry per status, named foto_{Sello}_01.png, _02.png
    /// and so on. An entry of another job at status 3 follows and must be ignored. Cola(1, 0) gives
    /// _01 at 1 and _02 at 0.
    /// </summary>
    private static string Cola(params int[] estados) => "{\"type\":1,\"target\":\"PrintQueue\",\"arguments\":[["
        + string.Join(",", estados.Select((e, i) => $"{{\"imageFilename\":\"foto_{Sello}_0{i + 1}.png\",\"status\":{e}}}"))
        + (estados.Length > 0 ? "," : "") + "{\"imageFilename\":\"foto_otro_01.png\",\"status\":3}]]}";

    private static string Impresora(string estado, int gravedad, int contador) =>
        $"{{\"type\":1,\"target\":\"Printers\",\"arguments\":[[{{\"status\":\"{estado}\",\"severity\":{gravedad},\"lifeCounter\":{contador}}}]]}}";

    [Fact]
    public async Task SigueElTrabajoPorLosMensajesDelHubHastaListo()
    {
        // Binding to port 0 and then stopping picks a free port for the HttpListener.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        using var hub = new HttpListener();
        hub.Prefixes.Add($"http://localhost:{puerto}/");
        hub.Start();
        Task servido = ServirAsync(hub,
            Impresora("Idle", 0, 500), Cola(1, 0), Impresora("Paper End", 2, 501), Cola(2, 2), Impresora("Idle", 0, 502));

        List<AvanceDelTrabajo> avances = [];
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await SeguimientoDeTrabajoWcm.SeguirAsync($"localhost:{puerto}", Sello, 2, avances.Add, limite.Token);
        await servido.WaitAsync(limite.Token);

        // Idle at 500 sets the baseline and copy 1 at status 1 starts Imprimiendo. Paper End adds
        // an incidence, and both copies at 2 move to Terminando keeping it. A lifeCounter 2 above
        // 500 then gives Listo.
        Assert.Equal(
        [
            new(EtapaDelTrabajo.Imprimiendo), new(EtapaDelTrabajo.Imprimiendo, "Paper End"),
            new(EtapaDelTrabajo.Terminando, "Paper End"), new AvanceDelTrabajo(EtapaDelTrabajo.Listo),
        ], avances);
        Assert.Equal(TextosDelNucleo.T("Nuc_Wcm_SinPapel"), IncidenciasDelWcm.Describir(avances[1].Incidencia!));
    }

    /// <summary>El Hub de la WCM: negocia, acepta el apretón y, a la primera petición del estado, manda los mensajes.</summary>
    private static async Task ServirAsync(HttpListener hub, params string[] mensajes)
    {
        HttpListenerContext negociacion = await hub.GetContextAsync();
        Assert.Equal("/UiHub/negotiate", negociacion.Request.Url!.AbsolutePath);
        byte[] token = Encoding.UTF8.GetBytes("{\"connectionToken\":\"t-1\"}");
        negociacion.Response.ContentLength64 = token.Length;
        negociacion.Response.OutputStream.Write(token);
        negociacion.Response.Close();

        HttpListenerContext conexion = await hub.GetContextAsync();
        // The client must connect with the token from negotiate as its id.
        Assert.Equal("t-1", conexion.Request.QueryString["id"]);
        using WebSocket socket = (await conexion.AcceptWebSocketAsync(null)).WebSocket;
        Assert.Contains("\"protocol\":\"json\"", await RecibirAsync(socket));
        await EnviarAsync(socket, "{}");
        // The scripted messages go out only after the client's GetPrinters call is completed.
        Assert.Contains("\"target\":\"GetPrinters\"", await RecibirAsync(socket));
        await EnviarAsync(socket, "{\"type\":3,\"invocationId\":\"1\"}");
        foreach (string mensaje in mensajes) await EnviarAsync(socket, mensaje);
        // Keeps reading until the client closes, and answers its close.
        while (socket.State == WebSocketState.Open && await RecibirAsync(socket) is not null) { }
    }

    /// <summary>
    /// Every frame ends with the 0x1E record separator of the hub protocol.
    /// </summary>
    private static Task EnviarAsync(WebSocket socket, string json) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(json + '\u001E'), WebSocketMessageType.Text, true, default);

    private static async Task<string?> RecibirAsync(WebSocket socket)
    {
        byte[] buffer = new byte[4096];
        WebSocketReceiveResult r = await socket.ReceiveAsync(buffer, default);
        if (r.MessageType != WebSocketMessageType.Close) return Encoding.UTF8.GetString(buffer, 0, r.Count);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        return null;
    }

    /// <summary>
    /// In a script, Q plus digits is a queue with those statuses and Q alone holds only the foreign
    /// job. P0 is an empty printer list, and P plus a number is an idle printer at that
    /// lifeCounter. Nothing is reported before the job shows up, and a stage is never repeated or
    /// stepped back from Terminando. Listo comes only after Terminando, once lifeCounter has risen
    /// by 2. An incidence appears and clears as the printer reports it.
    /// </summary>
    [Theory]
    [InlineData("Q1 P0", "Imprimiendo;Imprimiendo:No printer")]
    [InlineData("P0 Q", "")]
    [InlineData("Q22 Q11 Q22", "Terminando")]
    [InlineData("Q2 Q2", "Imprimiendo")]
    [InlineData("Q1 Pok Pjam Pok", "Imprimiendo;Imprimiendo:Paper Jam;Imprimiendo")]
    [InlineData("Pprinting Q1 Pmal", "Imprimiendo")]
    [InlineData("P500 Q22 P501 P502", "Terminando;Listo")]
    [InlineData("P500 Q1 P502", "Imprimiendo")]
    public void ElInterpreteSoloAvanzaConSuTrabajoYNuncaHaciaAtras(string mensajes, string esperados)
    {
        var interprete = new InterpreteDelHubWcm("foto_" + Sello, 2);
        List<string> avances = [];
        foreach (string m in mensajes.Split(' '))
        {
            string json = m switch
            {
                "Q" => Cola(),
                "P0" => "{\"type\":1,\"target\":\"Printers\",\"arguments\":[[]]}",
                "Pok" => Impresora("Idle", 0, 1),
                "Pjam" => Impresora("Paper Jam", 1, 1),
                "Pprinting" => Impresora("Printing", 0, 1),
                "Pmal" => Impresora("Printing", 3, 1),
                _ when m[0] == 'P' => Impresora("Idle", 0, int.Parse(m[1..])),
                _ => Cola([.. m[1..].Select(c => c - '0')]),
            };
            using var documento = JsonDocument.Parse(json);
            // Procesar gives null when there is nothing new to report.
            if (interprete.Procesar(documento.RootElement) is { } avance)
                avances.Add(avance.Etapa + (avance.Incidencia is null ? "" : ":" + avance.Incidencia));
        }

        Assert.Equal(esperados, string.Join(";", avances));
    }

    /// <summary>
    /// An unknown fault keeps its own text.
    /// </summary>
    [Theory]
    [InlineData("Paper End", "Nuc_Wcm_SinPapel")]
    [InlineData("Ribbon Empty", "Nuc_Wcm_SinCinta")]
    [InlineData("Cover Open", "Nuc_Wcm_Tapa")]
    [InlineData("Paper Jam", "Nuc_Wcm_Atasco")]
    [InlineData("Scrap Box Full", "Nuc_Wcm_Recortes")]
    [InlineData(InterpreteDelHubWcm.SinImpresora, "Nuc_Wcm_SinConexion")]
    [InlineData("Head Too Hot", null)]
    public void CadaIncidenciaDelWcmTieneSuTexto(string incidencia, string? clave)
        => Assert.Equal(clave is null ? incidencia : TextosDelNucleo.T(clave), IncidenciasDelWcm.Describir(incidencia));
}
