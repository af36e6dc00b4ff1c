using TorvoTec.Printing;

namespace TorvoTec.App.Cabina;

/// <summary>
/// El punto por el que va un trabajo de impresión y su incidencia, si la hay.
/// </summary>
public sealed record ProgresoDeImpresion(TipoDeProgreso Tipo, bool EsWcm, EtapaDelTrabajo Etapa = default, string? Incidencia = null);

/// <summary>Qué puede ser un aviso de progreso.</summary>
public enum TipoDeProgreso { Empieza, Etapa, Fallo }
