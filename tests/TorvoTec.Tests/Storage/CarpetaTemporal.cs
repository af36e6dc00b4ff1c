using TorvoTec.Storage;

namespace TorvoTec.Tests.Storage;

/// <summary>Una carpeta de datos vacía para cada prueba, que se borra al acabar; deja la cuenta como estaba.</summary>
internal sealed class CarpetaTemporal : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's folder apart inside the shared "torvotec-pruebas"
    /// folder.
    /// </summary>
    public string Ruta { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torvotec-pruebas", Guid.NewGuid().ToString("N"))).FullName;

    public CarpetaTemporal()
    {
        // This static state is shared by all tests. Resetting it only holds because the "Almacen"
        // collection runs its tests one after another.
        RepositorioDeEventos.CuentaActual = null;
        RepositorioDeEventos.ExigeCuenta = false;
        RepositorioDeEventos.AlLeer = null;
    }

    public string this[string relativa] => Path.Combine(Ruta, relativa);

    /// <summary>Un fichero con esos bytes (crea su carpeta).</summary>
    public string Fichero(string relativa, byte[] contenido)
    {
        var ruta = this[relativa];
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllBytes(ruta, contenido);
        return ruta;
    }

    /// <summary>La cabecera de un PNG de esas medidas: lo que el catálogo lee.</summary>
    public static byte[] Png(int ancho, int alto)
    {
        var bytes = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        // Width and height go big-endian at offsets 16 and 20, where PNG keeps them. Every other
        // byte stays zero.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), ancho);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), alto);
        return bytes;
    }

    public void Dispose()
    {
        RepositorioDeEventos.CuentaActual = null;
        RepositorioDeEventos.ExigeCuenta = false;
        // Files left behind must not fail the test.
        try { Directory.Delete(Ruta, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Las pruebas que tocan la cuenta actual (estática) van una detrás de otra.</summary>
[CollectionDefinition("Almacen", DisableParallelization = true)]
public sealed class ColeccionDelAlmacen;
