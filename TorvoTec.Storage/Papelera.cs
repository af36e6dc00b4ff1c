using System.Runtime.InteropServices;

namespace TorvoTec.Storage;

/// <summary>La papelera del sistema ("Borrar eventos antiguos" nunca destruye nada de forma irrecuperable).</summary>
public static class Papelera
{
    private const uint FO_DELETE = 0x0003;

    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    /// <summary>
    /// This flag is what sends the items to the recycle bin instead of deleting them outright.
    /// </summary>
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>Manda una carpeta a la papelera; devuelve si la operación se completó.</summary>
    public static bool Enviar(string carpeta) => Enviar([carpeta]);

    /// <summary>
    /// Manda varias rutas a la papelera en una SOLA operación, sin pedir confirmación. Siguen
    /// recuperables desde la papelera.
    /// </summary>
    public static bool Enviar(IEnumerable<string> rutas)
    {
        // Only paths that exist are passed to the shell. An empty list counts as success.
        var reales = rutas.Where(r => Directory.Exists(r) || File.Exists(r)).ToList();
        if (reales.Count == 0)
        {
            return true; // nada que enviar
        }

        // FOF_NOERRORUI evita el diálogo de error bloqueante: un fallo se devuelve como false.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = string.Join('\0', reales) + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI),
        };
        try
        {
            // A nonzero result or an aborted operation both count as failure.
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // These only arise when shell32 cannot be loaded or lacks the entry point.
            return false; // entornos sin Windows Shell (tests): no se borra nada
        }
    }

    /// <summary>
    /// The field order and types mirror the native structure. pFrom is a list of paths separated by
    /// nulls and ended by a double null, hence the "\0\0" appended in Enviar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// A native BOOL is 4 bytes, not the 1-byte default for a field.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }
}
