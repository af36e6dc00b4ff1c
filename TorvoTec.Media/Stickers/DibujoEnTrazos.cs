using System.Text.Json;

namespace TorvoTec.Media.Stickers;

/// <summary>
/// Un dibujo hecho a trazos: su tamaño, sus trazos y su longitud, para repartir
/// el tiempo del vídeo a ritmo constante.
/// </summary>
public sealed record DibujoEnTrazos(int Ancho, int Alto, IReadOnlyList<float[]> Trazos)
{
    /// <summary>Longitud total de los trazos, en píxeles del lienzo en el que se dibujaron.</summary>
    public double Largo => Trazos.Sum(LargoDe);

    /// <summary>Lo que mide un trazo suelto.</summary>
    public static double LargoDe(float[] trazo)
    {
        var largo = 0d;
        // Points are stored flat as x,y pairs, so the loop starts at the second point and steps
        // two at a time. A trailing odd value is ignored. For example, [0,0,3,4] measures 5.
        for (var i = 2; i + 1 < trazo.Length; i += 2)
            largo += Math.Sqrt(Math.Pow(trazo[i] - trazo[i - 2], 2) + Math.Pow(trazo[i + 1] - trazo[i - 1], 2));
        return largo;
    }

    /// <summary>Lo que hay apuntado en un fichero, o nada si no hay fichero o no se entiende.</summary>
    public static DibujoEnTrazos? Leer(string ruta)
    {
        try
        {
            using var documento = JsonDocument.Parse(File.ReadAllText(ruta));
            var raiz = documento.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object ||
                !raiz.TryGetProperty("ancho", out var ancho) || ancho.ValueKind != JsonValueKind.Number ||
                !raiz.TryGetProperty("alto", out var alto) || alto.ValueKind != JsonValueKind.Number ||
                !raiz.TryGetProperty("trazos", out var grupos) || grupos.ValueKind != JsonValueKind.Array)
                return null;

            var trazos = new List<float[]>();
            // Groups that are not arrays are skipped, and non-numeric entries are dropped before
            // the pairs are checked.
            foreach (var grupo in grupos.EnumerateArray())
            {
                if (grupo.ValueKind != JsonValueKind.Array) continue;
                var coordenadas = grupo.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.Number)
                    .Select(v => v.GetSingle())
                    .ToArray();
                // Un trazo son al menos dos puntos, o no es un trazo.
                if (coordenadas.Length >= 4 && coordenadas.Length % 2 == 0) trazos.Add(coordenadas);
            }
            // A drawing with no usable stroke, or with a size that is not positive, reads as
            // nothing. A non-integer size makes GetInt32 throw FormatException, which ends up here
            // as null.
            return trazos.Count > 0 && ancho.GetInt32() > 0 && alto.GetInt32() > 0
                ? new DibujoEnTrazos(ancho.GetInt32(), alto.GetInt32(), trazos)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException)
        {
            return null;
        }
    }
}
