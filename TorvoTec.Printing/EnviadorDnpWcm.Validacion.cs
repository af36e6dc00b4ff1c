namespace TorvoTec.Printing;

using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;

/// <summary>Parte de <see cref="EnviadorDnpWcm"/> sin sesión SFTP: sonda TCP, tipo de imagen, formato normalizado, validación de ajustes y motivo legible de cada fallo de envío.</summary>
public sealed partial class EnviadorDnpWcm
{
    /// <summary>Sonda real de TCP: <see langword="true"/> si el handshake terminó antes de <paramref name="espera"/>.</summary>
    private static async Task<bool> SondearTcpAsync(string servidor, int puerto, TimeSpan espera, CancellationToken cancelacion)
    {
        try
        {
            // The linked source stops the connect on either the caller's token or the time limit.
            // Either one surfaces as OperationCanceledException, which the catch below turns into
            // false.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancelacion);
            limite.CancelAfter(espera);
            using var cliente = new TcpClient();
            await cliente.ConnectAsync(servidor, puerto, limite.Token);
            cliente.Close();
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException or ArgumentException)
        {
            // Refused port, unreachable host, time limit, caller cancellation and a bad host or
            // port all give false here instead of throwing.
            return false;
        }
    }

    /// <summary>Extensión real del fichero según su comienzo (firma), o <see langword="null"/> si no es PNG ni JPEG, sin confiar en la extensión del nombre. <c>89 50 4E 47</c> → <c>"png"</c>; <c>FF D8 FF</c> → <c>"jpg"</c>; el resto → <see langword="null"/>.</summary>
    public static string? ExtensionDeImagen(string ruta)
    {
        Span<byte> firma = stackalloc byte[4];
        try
        {
            using FileStream lector = File.OpenRead(ruta);
            // Reads up to four bytes. A file shorter than three bytes cannot match either
            // signature. A three-byte file can still pass as JPEG, which checks only three bytes.
            if (lector.ReadAtLeast(firma, firma.Length, throwOnEndOfStream: false) < 3)
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; // ilegible
        }

        if (firma[0] == 0x89 && firma[1] == 0x50 && firma[2] == 0x4E && firma[3] == 0x47)
        {
            return "png";
        }

        return firma[0] == 0xFF && firma[1] == 0xD8 && firma[2] == 0xFF ? "jpg" : null;
    }

    /// <summary>Tamaño de papel normalizado: en minúsculas, sin «in», espacios ni comillas, con el lado menor primero y punto decimal; vacío da <c>4x6</c>.</summary>
    public static string NormalizarFormato(string? formato)
    {
        // Every "in" is removed before spaces are stripped, so " 6 IN x 4 IN " becomes "6x4" after
        // the next line.
        string minusculas = (formato ?? string.Empty).Trim().ToLowerInvariant().Replace("in", string.Empty, StringComparison.Ordinal);
        // A value like 5"x7" becomes "5x7".
        string limpio = new([.. minusculas.Where(c => !char.IsWhiteSpace(c) && c != '"')]); // las comillas son la pulgada
        if (string.IsNullOrWhiteSpace(limpio))
        {
            return "4x6";
        }

        // 6x4 y 4x6 son el mismo papel en sentidos distintos: el menor va primero.
        string[] lados = limpio.Split('x');
        // Only exactly two numeric sides are reordered. "4x6x8", "ax6" or sides already in order
        // come back as cleaned, so "4.50x6" stays as written while "6x4.50" becomes "4.5x6".
        if (lados.Length == 2
            && double.TryParse(lados[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
            && double.TryParse(lados[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b)
            && a > b)
        {
            return $"{FormatearLado(b)}x{FormatearLado(a)}";
        }

        return limpio;
    }

    /// <summary>Cómo se escribe un lado de papel: sin decimales si es entero (<c>4x6</c>); si no, con punto decimal (<c>4.5x8</c>).</summary>
    static string FormatearLado(double lado) =>
        lado == Math.Round(lado) ? ((long)lado).ToString(CultureInfo.InvariantCulture) : lado.ToString(CultureInfo.InvariantCulture);

    /// <summary>Motivo legible de por qué estos ajustes no sirven, o <see langword="null"/> si sirven.</summary>
    private static string? MotivoDeAjustesInvalidos(AjustesDnpWcm ajustes)
    {
        if (string.IsNullOrWhiteSpace(ajustes.Servidor))
        {
            return TextosDelNucleo.T("NImp_FaltaDireccion");
        }

        // Valid ports are 1 to 65535.
        if (ajustes.Puerto is <= 0 or > 65535)
        {
            return TextosDelNucleo.T("NImp_PuertoInvalido");
        }

        if (string.IsNullOrWhiteSpace(ajustes.Usuario))
        {
            return TextosDelNucleo.T("NImp_FaltaUsuario");
        }

        // Only ASCII letters, digits, '-' and '_' are allowed, because the model becomes a path
        // segment. Surrounding spaces pass because CarpetaRemota trims them too.
        if (string.IsNullOrWhiteSpace(ajustes.Modelo) || !ajustes.Modelo.Trim().All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
        {
            return TextosDelNucleo.T("NImp_ModeloInvalido"); // el modelo va en la ruta de la carpeta
        }

        // Checked on the normalized text that CarpetaRemota uses. "5 x 7 in" passes as "5x7", and
        // an empty format passes as "4x6".
        if (!NormalizarFormato(ajustes.Formato).All(c => char.IsAsciiDigit(c) || c == '.' || c == 'x'))
        {
            return TextosDelNucleo.T("NImp_FormatoInvalido"); // el formato también va en la ruta de la carpeta
        }

        return null;
    }

    /// <summary>Errores de red, SFTP, lectura del fichero o ajustes que se tratan como fallo del envío en vez de dejarlos escapar.</summary>
    private static bool EsErrorDeConexion(Exception ex) =>
        ex is SshException or SocketException or IOException or TimeoutException or UnauthorizedAccessException or ArgumentException or InvalidOperationException;

    /// <summary>Lo que <paramref name="ex"/> quiere decir, en cliente.</summary>
    public static string Motivo(Exception ex, AjustesDnpWcm ajustes) => ex switch
    {
        SshAuthenticationException => TextosDelNucleo.T("NImp_Rechazado"),
        SftpPathNotFoundException => TextosDelNucleo.T("NImp_SinCarpetaModelo", CarpetaRemota(ajustes)),
        SftpPermissionDeniedException => TextosDelNucleo.T("NImp_SinPermiso"),
        SshConnectionException or SshOperationTimeoutException or SocketException or TimeoutException =>
            TextosDelNucleo.T("NImp_NoConecta", ajustes.Servidor, ajustes.Puerto),
        SshException => TextosDelNucleo.T("NImp_ConexionCortada", ex.Message),
        IOException or UnauthorizedAccessException => TextosDelNucleo.T("NImp_NoSeLeeFoto", ex.Message), // archivo en uso o ilegible durante la subida
        _ => TextosDelNucleo.T("NImp_NoSeEnvio", ex.Message),
    };

    /// <summary>Borra el temporal sin que un fallo del borrado tape el error original.</summary>
    private static void BorrarSinFallar(ISesionSftp sesion, string ruta)
    {
        // Only errors accepted by EsErrorDeConexion are swallowed. Any other error still
        // propagates from the caller's catch block.
        try
        {
            if (sesion.Existe(ruta))
            {
                sesion.Borrar(ruta);
            }
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            // En el peor caso queda un temporal suelto.
        }
    }
}
