namespace TorvoTec.Camera;

/// Adónde va un archivo que ha escrito la cámara.
public enum ClaseDeEntrega
{
    /// El archivo lo pide este disparo: va a la ruta esperada.
    AEsteDisparo,
    /// El archivo llega para un disparo ya abandonado: va a la ruta de aquel disparo.
    ADestiempo,
    /// Un archivo que no espera ningún disparo.
    Huerfana,
    /// El archivo de una prueba del obturador.
    Prueba
}

/// Adónde y cómo se entrega un archivo: su clase, su destino (si lo hay) y si se anuncia.
public sealed record EntregaDeFoto(ClaseDeEntrega Clase, string? Destino, bool SeAnuncia);

/// Decisiones puras sobre los archivos que entrega la cámara, sin efectos.
public static class DestinoDeLaFoto
{
    /// Decide adónde va la foto que llega: a la ruta esperada por el disparo en curso, si no a la de un disparo abandonado, y si no hay ninguna, suelta como prueba o como huérfana.
    public static EntregaDeFoto Decidir(string? esperado, string? abandonado, bool eraPrueba)
    {
        // The expected path wins even when an abandoned one is also given, and whitespace-only
        // paths count as absent. Only this-shot and test deliveries are announced.
        if (!string.IsNullOrWhiteSpace(esperado)) return new EntregaDeFoto(ClaseDeEntrega.AEsteDisparo, esperado, true);
        if (!string.IsNullOrWhiteSpace(abandonado)) return new EntregaDeFoto(ClaseDeEntrega.ADestiempo, abandonado, false);
        return eraPrueba
            ? new EntregaDeFoto(ClaseDeEntrega.Prueba, null, true)
            : new EntregaDeFoto(ClaseDeEntrega.Huerfana, null, false);
    }

    /// Nombre de un archivo suelto: `prueba_` o `huerfana_` según la clase, seguido de la fecha y hora con milisegundos y la extensión del archivo (o `.jpg` si no trae una bien formada).
    public static string NombreSuelto(ClaseDeEntrega clase, DateTime cuando, string? extension)
    {
        // Every class other than Prueba, including AEsteDisparo, gets the "huerfana" label.
        var etiqueta = clase == ClaseDeEntrega.Prueba ? "prueba" : "huerfana";
        // Keeps only a dot followed by one to five ASCII letters or digits. ".jpeg" is kept, while
        // "jpg", "." or ".tar.gz" become ".jpg".
        var ext = extension is { Length: >= 2 and <= 6 } && extension[0] == '.' && extension.Skip(1).All(char.IsAsciiLetterOrDigit)
            ? extension
            : ".jpg";
        return $"{etiqueta}_{cuando:yyyyMMdd_HHmmss_fff}{ext}";
    }

    /// Un archivo que llega es de este disparo si no se había pedido ninguno, o si se pidió este (comparando rutas sin distinguir mayúsculas).
    public static bool EsDeEsteDisparo(string? rutaPedidaEnLaRespuesta, string rutaDelDisparo)
        => rutaPedidaEnLaRespuesta is null
                || string.Equals(rutaPedidaEnLaRespuesta, rutaDelDisparo, StringComparison.OrdinalIgnoreCase);
}
