using System.Text.Json;

namespace TorvoTec.Printing;

/// <summary>Interpreta los mensajes del Hub de la impresora en <see cref="AvanceDelTrabajo"/>: la etapa y la incidencia.
///
/// El trabajo se identifica por su nombre (las imágenes cuyo nombre contiene la clave), nunca por su posición en la cola.
/// Un avance solo se da si es nuevo y nunca hacia atrás.</summary>
public sealed class InterpreteDelHubWcm
{
    /// <summary>La incidencia de una impresora que ha dejado de anunciarse.</summary>
    public const string SinImpresora = "No printer";

    private readonly string _clave;
    private readonly int _copias;
    /// <summary>
    /// Set from the first lifeCounter seen and never reset, so the end of the job is measured from
    /// that reading.
    /// </summary>
    private int? _contadorInicial;
    private AvanceDelTrabajo _ultimo;

    /// <param name="clave">Lo que lleva el nombre de las imágenes del trabajo.</param>
    /// <param name="copias">Cuántas copias manda el trabajo.</param>
    public InterpreteDelHubWcm(string clave, int copias)
    { _clave = clave; _copias = copias; _ultimo = new(EtapaDelTrabajo.Subiendo); }

    public AvanceDelTrabajo Ultimo => _ultimo;

    /// <summary>¿Es la respuesta al apretón de manos? Es el único mensaje que no lleva tipo.</summary>
    public static bool EsRespuestaDelApreton(JsonElement mensaje) => !mensaje.TryGetProperty("type", out _);

    /// <summary>Qué avance trae un mensaje del Hub, o <c>null</c> si no dice nada nuevo de este trabajo. Un mensaje que no
    /// se entiende se descarta.</summary>
    public AvanceDelTrabajo? Procesar(JsonElement mensaje)
    {
        try
        {
            // GetInt32 throws InvalidOperationException or FormatException on a non-integer type,
            // and the catch below turns that into null.
            if (!mensaje.TryGetProperty("type", out JsonElement tipo) || tipo.GetInt32() != 1) return null;
            if (!mensaje.TryGetProperty("target", out JsonElement destino) || !mensaje.TryGetProperty("arguments", out JsonElement argumentos)) return null;
            if (argumentos.ValueKind != JsonValueKind.Array || argumentos.GetArrayLength() == 0) return null;
            JsonElement datos = argumentos[0];
            if (datos.ValueKind != JsonValueKind.Array) return null;

            return destino.GetString() switch
            {
                "PrintQueue" => DeLaCola(datos),
                "Printers"   => DeLaImpresora(datos),
                _            => null,
            };
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or KeyNotFoundException) { return null; }
    }

    /// <summary>La cola da la etapa: nuestras copias (las imágenes cuyo nombre contiene la clave), por su «status».</summary>
    private AvanceDelTrabajo? DeLaCola(JsonElement elementos)
    {
        List<int> estados = [];
        foreach (JsonElement elemento in elementos.EnumerateArray())
        {
            if (elemento.ValueKind != JsonValueKind.Object || !elemento.TryGetProperty("imageFilename", out JsonElement nombre) || nombre.ValueKind != JsonValueKind.String) continue;
            string? n = nombre.GetString();
            if (n is not null && n.Contains(_clave, StringComparison.OrdinalIgnoreCase))
                estados.Add(elemento.TryGetProperty("status", out JsonElement estado) && estado.TryGetInt32(out int valor) ? valor : 0);
        }
        if (estados.Count == 0) return null;

        // Terminando needs at least as many matching images as copies, each with status 2 or more.
        // With 3 copies, statuses [2,3] stay Imprimiendo and [2,2,3] give Terminando.
        EtapaDelTrabajo etapa = estados.Count >= _copias && estados.Min() >= 2 ? EtapaDelTrabajo.Terminando : EtapaDelTrabajo.Imprimiendo;
        return Emitir(etapa, _ultimo.Incidencia); // La cola habla de la etapa, no de la incidencia: se conserva la última
    }

    /// <summary>La impresora da la incidencia y, cuando su contador ha avanzado tantas copias como tiene el trabajo, el
    /// final del trabajo.</summary>
    private AvanceDelTrabajo? DeLaImpresora(JsonElement impresoras)
    {
        // An empty list before Imprimiendo is ignored rather than reported as a missing printer.
        if (impresoras.GetArrayLength() == 0)
            // Ninguna impresora anunciada con el trabajo ya en marcha: la impresora se ha ido.
            return _ultimo.Etapa < EtapaDelTrabajo.Imprimiendo ? null : Emitir(_ultimo.Etapa, SinImpresora);

        // Only the first announced printer is read.
        JsonElement impresora = impresoras[0];
        if (impresora.ValueKind != JsonValueKind.Object) return null;

        int? contadorVivo = impresora.TryGetProperty("lifeCounter", out JsonElement vida) && vida.TryGetInt32(out int vivo) ? vivo : null;
        if (contadorVivo is not null && _contadorInicial is null) _contadorInicial = contadorVivo; // El primero que se ve

        string? estado = impresora.TryGetProperty("status", out JsonElement sentido) && sentido.ValueKind == JsonValueKind.String ? sentido.GetString() : null;
        bool imprimiendo = estado == "Printing";
        // A non-zero severity reports the status text as the incidence, except while Printing. A
        // missing severity counts as 0.
        string? atorada = (impresora.TryGetProperty("severity", out JsonElement fallo) && fallo.TryGetInt32(out int grave) ? grave : 0) != 0 && !imprimiendo ? estado : null;
        bool cuajado = _ultimo.Etapa >= EtapaDelTrabajo.Terminando;

        // With an initial counter of 1200 and 2 copies, the job is finished once the counter reads
        // 1202 or more. Listo is only given after the queue has reached Terminando.
        bool terminado = contadorVivo is int vivoAhora && _contadorInicial is int inicial && vivoAhora - inicial >= _copias;
        if (terminado && cuajado) return Emitir(EtapaDelTrabajo.Listo, null);

        if (imprimiendo && cuajado) return Emitir(EtapaDelTrabajo.Imprimiendo, null);

        // The stage is kept. When an earlier incidence exists and none is present now, this emits
        // the same stage with a null incidence, which clears it.
        if (atorada is not null || _ultimo.Incidencia is not null) return Emitir(_ultimo.Etapa, atorada);
        return null;
    }

    /// <summary>El avance nuevo, o <c>null</c> si va hacia atrás o repite el último.</summary>
    private AvanceDelTrabajo? Emitir(EtapaDelTrabajo etapa, string? incidencia)
    {
        if (etapa < _ultimo.Etapa) return null;                                      // El trabajo no da marcha atrás
        if (etapa == _ultimo.Etapa && incidencia == _ultimo.Incidencia) return null; // La impresora repite lo mismo
        _ultimo = new(etapa, incidencia);
        return _ultimo;
    }
}
