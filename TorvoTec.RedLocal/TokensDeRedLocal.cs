using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace TorvoTec.RedLocal;

// Cada token de acceso por QR expira a los siete dias y queda ligado a su
// ambito, de modo que no vale para otra zona.
public enum AmbitoDeAcceso
{
    Sesion,
    Galeria,
    Mando,
    Prueba,
}

public interface IAlmacenDeClave
{
    byte[]? LeerOCrear();
    bool Rotar();
}

public sealed class TokensDeRedLocal
{
    private readonly IAlmacenDeClave _almacen;

    public const int DiasDeValidez = 7;

    private const int BytesDeFirma = 16;
    private const int BytesDeDia = 4;
    private const int LongitudMaxima = 64;

    private readonly Func<DateTimeOffset> _ahora;

    // La llave de rotacion del evento entra en el mensaje firmado: al rotar,
    // los tokens de galeria y mando de ese evento dejan de verificar. Si hay
    // ruta, las llaves se guardan en ella y siguen valiendo tras reiniciar.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _rotaciones;
    private readonly string? _rutaDeRotaciones;

    public TokensDeRedLocal(IAlmacenDeClave almacen, Func<DateTimeOffset>? reloj = null, string? rutaDeRotaciones = null)
    {
        _almacen = almacen;
        _ahora = reloj ?? (() => DateTimeOffset.UtcNow);
        _rutaDeRotaciones = rutaDeRotaciones;
        _rotaciones = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(
            LeerRotaciones(), StringComparer.Ordinal);
    }

    public void Rotar(string evento)
    {
        _rotaciones[evento] = Guid.NewGuid().ToString("N");
        if (_rutaDeRotaciones is null) return;

        // Si no se pueden guardar, la rotacion vale hasta cerrar la aplicacion.
        try
        {
            TorvoTec.Storage.GuardadoSeguro.Escribir(_rutaDeRotaciones, System.Text.Json.JsonSerializer.Serialize(_rotaciones));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private Dictionary<string, string> LeerRotaciones() => _rutaDeRotaciones is null ? [] :
        TorvoTec.Storage.GuardadoSeguro.LeerConvertido(_rutaDeRotaciones,
            texto => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(texto)) ?? [];

    // El token es el dia de caducidad seguido de la firma truncada.
    public string? Crear(AmbitoDeAcceso ambito, string evento, string? sesion = null)
    {
        var clave = _almacen.LeerOCrear();
        if (clave is null) return null;

        var caduca = Dia(_ahora()) + DiasDeValidez;
        var bytes = new byte[BytesDeDia + BytesDeFirma];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, caduca);
        Calcular(clave, ambito, evento, sesion, caduca).CopyTo(bytes, BytesDeDia);

        return Base64Url(bytes);
    }

    public bool EsValido(AmbitoDeAcceso ambito, string evento, string? sesion, string? token)
    {
        byte[]? bytes;
        if (string.IsNullOrWhiteSpace(token) || !IntentarDecodificar(token, out bytes)) return false;
        if (bytes.Length != BytesDeDia + BytesDeFirma) return false;

        var caduca = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        if (caduca < Dia(_ahora())) return false;

        var clave = _almacen.LeerOCrear();
        if (clave is null) return false;

        return CryptographicOperations.FixedTimeEquals(
            bytes.AsSpan(BytesDeDia), Calcular(clave, ambito, evento, sesion, caduca));
    }

    private static int Dia(DateTimeOffset momento) => (int)(momento.UtcTicks / TimeSpan.TicksPerDay);

    private byte[] Calcular(byte[] clave, AmbitoDeAcceso ambito, string evento, string? sesion, int caduca)
    {
        var mensaje = ambito == AmbitoDeAcceso.Sesion ? $"{ambito}:{evento}/{sesion}" : $"{ambito}:{evento}";

        // Los tokens de galeria y mando llevan la llave de rotacion del evento
        // y con ella se rechazan al rotar.
        if ((ambito is AmbitoDeAcceso.Galeria or AmbitoDeAcceso.Mando)
            && _rotaciones.TryGetValue(evento, out var rotacion))
        {
            mensaje += "#" + rotacion;
        }

        return HMACSHA256.HashData(clave, Encoding.UTF8.GetBytes($"{mensaje}|{caduca}"))[..BytesDeFirma];
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static bool IntentarDecodificar(string texto, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (texto.Length > LongitudMaxima) return false;

        var envuelto = texto.Replace('-', '+').Replace('_', '/');
        envuelto = envuelto.PadRight(envuelto.Length + (4 - envuelto.Length % 4) % 4, '=');

        var salida = new byte[envuelto.Length];
        if (!Convert.TryFromBase64String(envuelto, salida, out var escritos)) return false;

        bytes = salida[..escritos];
        return true;
    }
}
