using System.Drawing.Printing;
using System.Runtime.InteropServices;
using TorvoTec.Core.Idiomas;

namespace TorvoTec.Printing;

/// <summary>Salva y restaura los ajustes internos del driver: calidad, bandeja y orientación que Windows no guarda solo por impresora.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AjustesDelDriver
{
    private const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8;
    private const int IDOK = 1;
    private const uint GHND = 0x0042;

    [DllImport("winspool.drv", EntryPoint = "DocumentProperties", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentProperties(nint hwnd, nint hPrinter, string pDeviceName,
        nint pDevModeOutput, nint pDevModeInput, int fMode);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>Abre el cuadro de propiedades del driver y devuelve los ajustes elegidos en Base64, o null si se cerró sin aceptar.</summary>
    public static string? Configurar(nint ventana, string impresora, string guardados)
    {
        // Throwing before the try means the finally never runs ClosePrinter on a printer that
        // failed to open.
        if (!OpenPrinter(impresora, out nint hPrinter, nint.Zero))
            throw new InvalidOperationException(TextosDelNucleo.T("NImp_NoSeAbrio", impresora));

        nint entrada = nint.Zero, salida = nint.Zero;
        try
        {
            // With fMode 0 the call only returns the full DEVMODE size, including the driver's
            // private bytes that follow the public part.
            int tamaño = DocumentProperties(ventana, hPrinter, impresora, nint.Zero, nint.Zero, 0);
            if (tamaño <= 0) throw new InvalidOperationException("El driver no ha devuelto sus ajustes.");

            salida = Marshal.AllocHGlobal(tamaño);

            // Primero proponemos los que ya tenemos y los corregimos con lo que devuelve: lo que no encaja con la
            // impresora, el driver lo rechaza o lo ajusta sin avisar.
            int peticion = DM_OUT_BUFFER | DM_IN_PROMPT;
            byte[]? previos = Decodificar(guardados);
            if (previos is not null && EsDe(previos, impresora))
            {
                entrada = Marshal.AllocHGlobal(previos.Length);
                Marshal.Copy(previos, 0, entrada, previos.Length);
                peticion |= DM_IN_BUFFER;
            }

            // The call returns IDOK when accepted and a negative value on error; any other result,
            // such as a cancel, ends in null below.
            int resultado = DocumentProperties(ventana, hPrinter, impresora, salida, entrada, peticion);
            // The retry happens only when saved values were passed in, so a failure with the
            // driver's own defaults is not attempted twice.
            if (resultado < 0 && entrada != nint.Zero)
                // Los ajustes guardados no valen para este driver: abrimos su cuadro con sus propios valores de serie.
                resultado = DocumentProperties(ventana, hPrinter, impresora, salida, nint.Zero,
                    DM_OUT_BUFFER | DM_IN_PROMPT);

            if (resultado != IDOK) return null;

            // All tamaño bytes are kept, including the private tail, because that is where the
            // driver stores quality and tray.
            var bytes = new byte[tamaño];
            Marshal.Copy(salida, bytes, 0, tamaño);
            return Convert.ToBase64String(bytes);
        }
        finally
        {
            if (entrada != nint.Zero) Marshal.FreeHGlobal(entrada);
            if (salida != nint.Zero) Marshal.FreeHGlobal(salida);
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>Aplica al documento los ajustes guardados, si son de esta impresora.</summary>
    public static void Aplicar(PrintDocument documento, string guardados)
    {
        byte[]? devmode = Decodificar(guardados);
        if (devmode is null || !EsDe(devmode, documento.PrinterSettings.PrinterName)) return;

        // Both setters read from this handle before the finally frees it.
        nint copia = GlobalAlloc(GHND, (nuint)devmode.Length);
        if (copia == nint.Zero) return;
        try
        {
            nint destino = GlobalLock(copia);
            if (destino == nint.Zero) return;
            Marshal.Copy(devmode, 0, destino, devmode.Length);
            GlobalUnlock(copia);
            documento.PrinterSettings.SetHdevmode(copia);
            documento.DefaultPageSettings.SetHdevmode(copia);
        }
        finally
        {
            GlobalFree(copia);
        }
    }

    /// <summary>Resume en palabras lo que se ha elegido, por si el driver no indica un nombre propio.</summary>
    public static string? Describir(string guardados)
    {
        byte[]? bytes = Decodificar(guardados);
        // 166 = 102 + 64, the end of dmFormName. Anything shorter cannot hold every field read
        // below.
        if (bytes is null || bytes.Length < 166) return null;

        const int dmOrientation = 0x0001, dmPaperLength = 0x0004, dmPaperWidth = 0x0008;
        const int dmFormName = 0x10000;

        // These are DEVMODEW offsets: dmFields at 72, dmOrientation at 76, dmPaperLength at 80,
        // dmPaperWidth at 82 and dmFormName at 102, all in UTF-16.
        uint campos = BitConverter.ToUInt32(bytes, 72);
        short orientacion = BitConverter.ToInt16(bytes, 76);
        short largo = BitConverter.ToInt16(bytes, 80);
        short ancho = BitConverter.ToInt16(bytes, 82);
        string formulario = System.Text.Encoding.Unicode.GetString(bytes, 102, 64).TrimEnd('\0');

        var partes = new List<string>();
        // Paper sizes are in tenths of a millimetre, so 2100 x 2970 becomes "210 x 297 mm".
        if ((campos & dmFormName) != 0 && !string.IsNullOrWhiteSpace(formulario)) partes.Add(formulario);
        else if ((campos & (dmPaperLength | dmPaperWidth)) != 0 && ancho > 0 && largo > 0)
            partes.Add($"{ancho / 10.0:0.#} x {largo / 10.0:0.#} mm");

        // 2 is DMORIENT_LANDSCAPE. Any other value is reported as portrait.
        if ((campos & dmOrientation) != 0) partes.Add(orientacion == 2 ? "horizontal" : "vertical");

        return partes.Count == 0 ? "ajustes del driver guardados" : string.Join(", ", partes);
    }

    private static byte[]? Decodificar(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            byte[] bytes = Convert.FromBase64String(base64);
            // 76 bytes covers the device name and dmFields. Shorter data is treated as absent.
            return bytes.Length >= 76 ? bytes : null;
        }
        catch (FormatException)
        {
            return null; // valores ajenos o dañados: se rehacen desde el driver.
        }
    }

    /// <summary>La estructura empieza por el nombre de la impresora: sin esto, los valores de una el driver los aplica a otra sin error.</summary>
    private static bool EsDe(byte[] devmode, string impresora)
    {
        // Without this, de.StartsWith("") would be true and any saved value would match an unnamed
        // printer.
        if (string.IsNullOrWhiteSpace(impresora)) return false;

        // The device name fills 32 UTF-16 characters (64 bytes) and long names are cut short, so a
        // prefix match is accepted in either direction.
        string de = System.Text.Encoding.Unicode.GetString(devmode, 0, 64).TrimEnd('\0');
        return impresora.StartsWith(de, StringComparison.OrdinalIgnoreCase)
            || de.StartsWith(impresora, StringComparison.OrdinalIgnoreCase);
    }
}
