namespace TorvoTec.Printing;

public interface ISesionSftp : IDisposable
{
    void Conectar();
    bool Existe(string ruta);
    void Subir(Stream contenido, string ruta);
    void Renombrar(string origen, string destino);
    void Borrar(string ruta);
    bool EstaConectada { get; }

    /// <summary>Huella de la clave del servidor; null si esta implementación no la conoce.</summary>
    string? HuellaVista => null;
}
