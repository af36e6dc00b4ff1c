namespace TorvoTec.RedLocal;

public enum OrdenRemota
{
    EmpezarSesion,
    EmpezarFoto,
    EmpezarGif,
    EmpezarBoomerang,
    EmpezarVideo,
    CancelarSesion,
    VolverAlInicio,
}

public enum EstadoDelPaso
{
    Correcto,
    Aviso,
    Fallo,
}

public enum EtapaDeCabina
{
    Inactiva,
    Inicio,
    ElegirPlantilla,
    Captura,
    Edicion,
    Configuracion,
    Impresion,
    Ocupada,
}

// Copias viejas de los dos registros: las completas están en EstadoDeCabinaRemoto.cs.
#if COPIAS_VIEJAS_DEL_MANDO
public sealed record EstadoDeCabinaRemoto(
    bool Activo,
    bool Ocupado,
    int NumeroDeFotos,
    int SegundosDeCuenta,
    EtapaDeCabina Etapa);

public sealed record ResultadoDeOrdenRemota(
    bool Aceptada,
    string Texto,
    EstadoDelPaso Estado);
#endif

public interface IControlRemotoDeCabina
{
    Task<EstadoDeCabinaRemoto> EstadoAsync();
    Task<ResultadoDeOrdenRemota> EjecutarAsync(OrdenRemota orden);
}
