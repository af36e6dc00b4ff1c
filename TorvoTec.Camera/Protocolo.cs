/*
 * Frames messages over a stream as a 5-byte header (one type byte, then the payload length as a
 * little-endian Int32) followed by the payload. Sending writes the header, then the payload, then
 * flushes. Reading fills the header, checks the length, then fills the payload, and returns null
 * if the stream ends partway. JSON payloads are written and read with the same camelCase options.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Camera;

public static class Protocolo
{
    /// <summary>
    /// Largest payload length LeerAsync accepts: 32 × 1024 × 1024 = 33,554,432 bytes.
    /// </summary>
    public const int TamanoMaximo = 32 * 1024 * 1024;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static async Task EnviarAsync(Stream destino, TipoDeMensaje tipo, ReadOnlyMemory<byte> carga, CancellationToken ct = default)
    {
        // An already-cancelled token sends nothing and returns without throwing.
        if (ct.IsCancellationRequested) return;
        var cabecera = new byte[5];
        cabecera[0] = (byte)tipo;
        // For a 300-byte payload the length bytes are 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(cabecera.AsSpan(1), carga.Length);
        // Once started, a frame is written whole, so the reader never sees a header without its
        // payload.
        await destino.WriteAsync(cabecera, CancellationToken.None).ConfigureAwait(false);
        await destino.WriteAsync(carga, CancellationToken.None).ConfigureAwait(false);
        await destino.FlushAsync(CancellationToken.None).ConfigureAwait(false);
    }

    public static Task EnviarJsonAsync<T>(Stream destino, TipoDeMensaje tipo, T valor, CancellationToken ct = default)
    {
        var carga = JsonSerializer.SerializeToUtf8Bytes(valor, Json);
        return EnviarAsync(destino, tipo, carga, ct);
    }

    public static async Task<Mensaje?> LeerAsync(Stream origen, CancellationToken ct = default)
    {
        var cabecera = new byte[5];
        if (!await LeerExactoAsync(origen, cabecera, ct).ConfigureAwait(false)) return null;
        var tipo = (TipoDeMensaje)cabecera[0];
        var longitud = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(1));
        // A bad length throws before anything is allocated for it.
        if (longitud < 0 || longitud > TamanoMaximo)
            throw new InvalidDataException($"Longitud de mensaje fuera de rango: {longitud}.");
        var carga = new byte[longitud];
        // A zero-length payload needs no read.
        if (longitud > 0 && !await LeerExactoAsync(origen, carga, ct).ConfigureAwait(false)) return null;
        return new Mensaje(tipo, carga);
    }

    // Un Read puede devolver menos de lo pedido en un tubo; recogemos el resto.
    private static async Task<bool> LeerExactoAsync(Stream origen, Memory<byte> destino, CancellationToken ct)
    {
        var leidos = 0;
        while (leidos < destino.Length)
        {
            var n = await origen.ReadAsync(destino[leidos..], ct).ConfigureAwait(false);
            // A read of zero bytes means the stream has ended.
            if (n == 0) return false;
            leidos += n;
        }
        return true;
    }
}

public sealed record Mensaje(TipoDeMensaje Tipo, byte[] Carga)
{
    public T? ComoJson<T>() => JsonSerializer.Deserialize<T>(Carga, Protocolo.Json);
    public string ComoTexto() => System.Text.Encoding.UTF8.GetString(Carga);
}
