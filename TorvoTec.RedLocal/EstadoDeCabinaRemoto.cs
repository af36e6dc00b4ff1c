namespace TorvoTec.RedLocal;

/// <summary>
/// Lo que el celular ve de la cabina: el evento en marcha y, sobre todo, qué
/// puede ordenar. Los <c>Puede*</c> llegan ya decididos; aquí no se recalculan.
/// </summary>
public sealed record EstadoDeCabinaRemoto(
    string? EventoId,
    string? NombreDelEvento,
    EtapaDeCabina Etapa,
    bool PuedeEmpezar,
    bool PuedeCancelar,
    bool PuedeVolverAlInicio,
    IReadOnlyList<string>? Modos = null)
{
    /// <summary>La cabina sin nada en marcha: no deja ordenar nada.</summary>
    public static EstadoDeCabinaRemoto Inactiva { get; } = new(null, null, EtapaDeCabina.Inactiva, false, false, false);

    /// <summary>
    /// Los modos de captura que la cabina deja elegir ahora mismo, por su
    /// nombre («Foto», «Gif», «Boomerang», «Video»).
    /// </summary>
    public IReadOnlyList<string> ModosDisponibles => Modos ?? [];

    /// <summary>
    /// Each start order needs both PuedeEmpezar and its mode name in the list, matched exactly and
    /// case-sensitively. With Modos null, EmpezarSesion is the only start order that can pass. Any
    /// order not listed is refused.
    /// </summary>
    public bool Permite(OrdenRemota orden)
        => orden switch
        {
            OrdenRemota.EmpezarSesion => PuedeEmpezar,
            OrdenRemota.EmpezarFoto => PuedeEmpezar && ModosDisponibles.Contains("Foto"),
            OrdenRemota.EmpezarGif => PuedeEmpezar && ModosDisponibles.Contains("Gif"),
            OrdenRemota.EmpezarBoomerang => PuedeEmpezar && ModosDisponibles.Contains("Boomerang"),
            OrdenRemota.EmpezarVideo => PuedeEmpezar && ModosDisponibles.Contains("Video"),
            OrdenRemota.CancelarSesion => PuedeCancelar,
            OrdenRemota.VolverAlInicio => PuedeVolverAlInicio,
            _ => false,
        };
}

/// <summary>Cómo ha ido darle a un botón desde el móvil: hecho, o por qué no.</summary>
/// <param name="Hecha"><c>true</c> si la cabina lo ha aceptado.</param>
/// <param name="Motivo">La frase llana del porqué.</param>
public sealed record ResultadoDeOrdenRemota(bool Hecha, string? Motivo)
{
    /// <summary>
    /// One shared instance; success never carries a reason.
    /// </summary>
    public static ResultadoDeOrdenRemota Exito { get; } = new(true, null);

    /// <summary>
    /// A failure is always built with a reason.
    /// </summary>
    public static ResultadoDeOrdenRemota Fallo(string motivo) => new(false, motivo);
}

/// <summary>
/// Un evento de la lista que el navegador puede elegir: solo lo que hace falta
/// para pintarlo y abrirlo.
/// </summary>
public sealed record EventoEnRed(
    string Nombre,
    string Carpeta,
    bool GaleriaActiva = true,
    bool MandoActivo = true,
    string? Logo = null);
