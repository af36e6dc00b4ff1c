using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>El diseño con el que se monta cada copia: su papel, sus medidas y sus capas.</summary>
public sealed class Plantilla
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = string.Empty;
    public TamanoPapel TamanoPapel { get; set; } = TamanoPapel.CuatroPorSeis;
    public Orientacion Orientacion { get; set; }
    /// <summary>Puntos por pulgada del diseño.</summary>
    public int Resolucion { get; set; } = 300;
    public int AnchoPx { get; set; } = 1200;
    public int AltoPx { get; set; } = 1800;
    /// <summary>Color de fondo en hexadecimal; sin él, blanco.</summary>
    public string? ColorDeFondo { get; set; }
    /// <summary>La cuenta a la que pertenece; sin ella, es de todas.</summary>
    public string? Cuenta { get; set; }
    public string? Equipo { get; set; }
    public bool Favorita { get; set; }
    public List<Capa> Capas { get; set; } = [];

    /// <summary>Cuántas fotos distintas pide el diseño: una por número de hueco.</summary>
    [JsonIgnore]
    public int NumeroDeFotos => Indices().Count;

    /// <summary>La foto (desde 1) que llena los huecos de ese número: los números se cuentan en orden, sin saltos.</summary>
    public int FotoDelHueco(int indice)
    {
        var posicion = Indices().IndexOf(indice);
        // A number not among the slots comes back unchanged. Example: slots 2, 5, 5 and 9 give
        // hueco 5 → photo 2, and hueco 7 → 7.
        return posicion < 0 ? indice : posicion + 1;
    }

    /// <summary>Renumera los huecos de foto para que vayan de 1 en adelante sin saltos.</summary>
    public void CompactarFotos()
    {
        // The sorted list is taken before any slot is rewritten, so every lookup uses the old
        // numbers. Example: slots 3, 3 and 7 become 1, 1 and 2.
        var indices = Indices();
        foreach (var foto in Capas.OfType<CapaFoto>())
            foto.Indice = indices.IndexOf(foto.Indice) + 1;
    }

    /// <summary>
    /// Slots sharing a number share one photo, and the ascending order fixes which photo each
    /// number gets.
    /// </summary>
    private List<int> Indices() => Capas.OfType<CapaFoto>().Select(c => c.Indice).Distinct().Order().ToList();
}
