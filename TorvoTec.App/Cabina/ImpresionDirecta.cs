using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Printing;

namespace TorvoTec.App.Cabina;

/// <summary>
/// La única puerta del programa a la impresora: qué impresora le toca a un evento, con qué
/// papel sale una plantilla en ella y el envío del trabajo, sobre <see cref="ServicioDeImpresion"/>.
/// <para>
/// Cada envío se cuenta por <see cref="Progreso"/> —empieza, cada etapa del trabajo, fallo—, que
/// es lo que siguen los avisos de imprimir, y las incidencias de la impresora pasan por
/// <see cref="SeguimientoDeImpresion"/>.
/// </para>
/// </summary>
public static class ImpresionDirecta
{
    /// <summary>El avance de cada trabajo que se manda; salta en el hilo del trabajo, no en el de la pantalla.</summary>
    public static event Action<ProgresoDeImpresion>? Progreso;

    /// <summary>Los trabajos repartidos hasta ahora: con la secundaria en alterno, los impares empiezan por ella.</summary>
    private static int _turno = -1;

    /// <summary>
    /// La impresora del evento: la principal, o la secundaria si solo esa está configurada. Sin
    /// preguntar a Windows, así que vale desde la pantalla.
    /// </summary>
    public static Impresora ImpresoraPara(Evento evento)
        => RepartoDeImpresion.Orden(evento.Impresion, 0, _ => true)[0];

    /// <summary>
    /// Las impresoras configuradas a las que va un trabajo, en el orden en que se prueban: la que
    /// toca por turno primero, y detrás las que Windows da sin conexión. Cada llamada es un turno.
    /// </summary>
    public static IReadOnlyList<Impresora> ImpresorasPara(Evento evento)
    {
        // Interlocked gives each concurrent call its own turn. Because the counter starts at -1,
        // the first call gets turn 0.
        var turno = Interlocked.Increment(ref _turno);
        // Disponible asks Windows about every printer, so this call can block. Printers that are
        // not configured are dropped only after ordering, so the list can come back empty.
        return RepartoDeImpresion.Orden(evento.Impresion, turno, Disponible)
            .Where(i => i.Configurada)
            .ToList();
    }

    /// <summary>
    /// El papel de la impresora, en pulgadas: el formato del WCM o el que dice el driver de
    /// Windows. Nulo si no se sabe (el driver no contesta a tiempo, o no es un papel).
    /// </summary>
    public static MedidaDePapel? PaperOf(Impresora impresora)
        => impresora.Tipo == TipoDeImpresora.DnpWcm
            ? MedidaDePapel.Parsear(impresora.DnpWcm.Formato)
            : PrinterQuery.Run(() => ServicioDeImpresion.PapelDelDriver(impresora), null,
                impresora.Nombre, "papel del driver");

    /// <summary>Cómo sale la plantilla en esa impresora: la hoja, el papel y los avisos.</summary>
    public static PlanDeImpresion PlanPara(Plantilla plantilla, Impresora impresora)
        => CompatibilidadDeImpresion.Evaluar(plantilla, impresora, PaperOf(impresora));

    /// <summary>
    /// Manda un fichero ya montado a una impresora, <paramref name="copias"/> hojas, y cuenta su
    /// avance por <see cref="Progreso"/>.
    /// </summary>
    public static async Task<ResultadoDeEnvio> ImprimirAsync(Evento evento, string ruta, Impresora impresora,
        int copias = 1)
    {
        var esWcm = impresora.Tipo == TipoDeImpresora.DnpWcm;
        Avisar(new ProgresoDeImpresion(TipoDeProgreso.Empieza, esWcm));

        string? incidencia = null;
        // Publicar receives the incidence of the previous advance together with the new one. The
        // variable may only be updated after that call.
        void AlAvanzar(AvanceDelTrabajo avance)
        {
            SeguimientoDeImpresion.Publicar(avance, incidencia);
            incidencia = avance.Incidencia;
            Avisar(new ProgresoDeImpresion(TipoDeProgreso.Etapa, esWcm, avance.Etapa, avance.Incidencia));
        }

        ResultadoDeEnvio resultado;
        try
        {
            var rotar = evento.Impresion.RotarParaEncajar;
            resultado = await Task.Run(() => new ServicioDeImpresion(Secreto.Desproteger)
                .Imprimir(ruta, impresora, copias, rotar, AlAvanzar)).ConfigureAwait(false);
        }
        catch
        {
            // Fallo is announced before rethrowing, so whoever follows Progreso does not stay
            // stuck at Empieza.
            Avisar(new ProgresoDeImpresion(TipoDeProgreso.Fallo, esWcm));
            throw;
        }

        if (!resultado.Correcto)
        {
            RegistroEnDisco.Anotar("impresora", $"«{NombreDe(impresora)}» no aceptó {Path.GetFileName(ruta)}: {resultado.Error}");
            Avisar(new ProgresoDeImpresion(TipoDeProgreso.Fallo, esWcm));
        }
        else
        {
            // Windows no cuenta más: el trabajo está en su cola. El WCM ya tiene el fichero y su
            // seguimiento dirá el resto.
            Avisar(new ProgresoDeImpresion(TipoDeProgreso.Etapa, esWcm,
                esWcm ? EtapaDelTrabajo.Recibido : EtapaDelTrabajo.Listo));
        }

        return resultado;
    }

    /// <summary>
    /// Imprime la copia de una sesión: en cada impresora del evento, por orden, hasta que una la
    /// acepte; la hoja montada (2x) donde el plan de la plantilla la pide, la tira (1x) si no.
    /// </summary>
    /// <param name="plantilla">La plantilla con la que se compuso; sin ella, va la 1x tal cual.</param>
    public static async Task<ResultadoDeEnvio> ImprimirSesionAsync(Evento evento, Plantilla? plantilla,
        string ruta1x, string? ruta2x, int copias = 1)
    {
        // ImpresorasPara queries Windows and takes a turn, so it runs on a worker thread. It is
        // called once per session, not once per printer.
        var impresoras = await Task.Run(() => ImpresorasPara(evento)).ConfigureAwait(false);
        ResultadoDeEnvio? ultimo = null;
        foreach (var impresora in impresoras)
        {
            // The 2x sheet needs a template, a 2x path and the file on disk. The plan is evaluated
            // per printer because each printer can report a different paper.
            var usaHoja = plantilla is not null && ruta2x is not null && File.Exists(ruta2x)
                && await Task.Run(() => PlanPara(plantilla, impresora).UsaHoja).ConfigureAwait(false);
            // If a printer rejects the job, the next one is tried. If ImprimirAsync throws, the
            // loop stops and the remaining printers are not tried.
            ultimo = await ImprimirAsync(evento, usaHoja ? ruta2x! : ruta1x, impresora, copias).ConfigureAwait(false);
            if (ultimo.Correcto)
                return ultimo;
        }

        // The fallback text is only used when there is no configured printer at all. Otherwise the
        // result is the failure of the last printer tried.
        return ultimo ?? new ResultadoDeEnvio(false, 0, Textos.T("Imp_SinImpresora"));
    }

    /// <summary>Si Windows no la da por desconectada; lo que no contesta a tiempo no se descarta.</summary>
    private static bool Disponible(Impresora impresora)
        => PrinterQuery.Run(() => ServicioDeImpresion.EstadoActual(impresora), EstadoDeImpresora.Desconocido,
            impresora.Nombre, "estado") != EstadoDeImpresora.SinConexion;

    private static string NombreDe(Impresora impresora)
        => impresora.Tipo == TipoDeImpresora.DnpWcm ? impresora.DnpWcm.Nombre ?? "WCM" : impresora.Nombre ?? "";

    private static void Avisar(ProgresoDeImpresion progreso) => Progreso?.Invoke(progreso);
}
