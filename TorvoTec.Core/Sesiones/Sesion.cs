/*
 * Records one session: its owning event id, its start time (local time at creation by default) and
 * optional end time, mode, template and paper format, original photo paths, output file paths and
 * sheets printed. NumeroDeFotos always equals the number of originals.
 */
using TorvoTec.Core.Modelo;

namespace TorvoTec.Core.Sesiones;

public sealed class Sesion
{
    public required string Id { get; set; }

    public required string IdEvento { get; set; }

    public DateTimeOffset Inicio { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? Fin { get; set; }

    public ModoCaptura Modo { get; set; } = ModoCaptura.Foto;

    public string? IdPlantilla { get; set; }

    public FormatoDePapel? Papel { get; set; }

    public List<string> Originales { get; set; } = new();

    public int NumeroDeFotos => Originales.Count;

    public string? RutaImpresion1x { get; set; }

    public string? RutaImpresion2x { get; set; }

    public string? RutaAnimacion { get; set; }

    public int HojasImpresas { get; set; }
}
