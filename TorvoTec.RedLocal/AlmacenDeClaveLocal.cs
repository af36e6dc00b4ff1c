using System.Security.Cryptography;
using TorvoTec.Core;

namespace TorvoTec.RedLocal;

/// <summary>
/// La clave con la que se firman los enlaces, guardada en la carpeta de datos para que
/// los QR impresos sigan valiendo tras reiniciar. Rotarla invalida todos los enlaces.
/// </summary>
public sealed class AlmacenDeClaveLocal : IAlmacenDeClave
{
    private const int BytesDeClave = 32;

    private readonly Action<string> _anotar;
    private readonly string _ruta;
    private readonly object _candado = new();
    private byte[]? _clave;

    public AlmacenDeClaveLocal(Action<string> anotar, string? ruta = null)
    {
        _anotar = anotar;
        _ruta = ruta ?? Path.Combine(RutasDeDatos.Raiz, "red-local.clave");
    }

    /// <summary>Donde se guardan, junto a la clave, las llaves de rotacion de los enlaces de cada evento.</summary>
    public string RutaDeRotaciones => Path.ChangeExtension(_ruta, ".rotaciones");

    /// <summary>La clave guardada, o una nueva si no la hay; <c>null</c> si no se puede leer ni guardar.</summary>
    public byte[]? LeerOCrear()
    {
        lock (_candado)
        {
            if (_clave is not null) return _clave;

            try
            {
                if (File.Exists(_ruta))
                {
                    var leida = File.ReadAllBytes(_ruta);
                    if (leida.Length == BytesDeClave) return _clave = leida;
                    _anotar("La clave de los enlaces guardada no es válida: se crea otra.");
                }

                var nueva = RandomNumberGenerator.GetBytes(BytesDeClave);
                Guardar(nueva);
                return _clave = nueva;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _anotar($"No se pudo leer ni crear la clave de los enlaces ({ex.GetType().Name}).");
                return null;
            }
        }
    }

    /// <summary>Cambia la clave por otra nueva; si no se puede guardar, queda la de antes.</summary>
    public bool Rotar()
    {
        lock (_candado)
        {
            try
            {
                var nueva = RandomNumberGenerator.GetBytes(BytesDeClave);
                Guardar(nueva);
                _clave = nueva;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _anotar($"No se pudo guardar la clave nueva ({ex.GetType().Name}).");
                return false;
            }
        }
    }

    private void Guardar(byte[] clave)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_ruta))!);
        var temporal = _ruta + ".tmp";
        File.WriteAllBytes(temporal, clave);
        File.Move(temporal, _ruta, overwrite: true);
    }
}
