namespace TorvoTec.Printing;

/// <summary>Lo que el programa sabe de una impresora según su sistema.</summary>
public enum EstadoDeImpresora
{
    /// <summary>Ni nombre ni datos del correo.</summary>
    SinConfigurar,

    /// <summary>El correo de impresión, con sus datos puestos.</summary>
    Configurada,

    /// <summary>Instalada y, según Windows, en línea.</summary>
    Conectada,

    /// <summary>
    /// No está instalada o Windows la da sin poder imprimir.
    /// </summary>
    SinConexion,

    /// <summary>No se sabe: la consulta no contestó a tiempo o todavía se busca.</summary>
    Desconocido,
}

