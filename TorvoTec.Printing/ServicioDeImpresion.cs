using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorvoTec.Printing;

/// <summary>
/// Lo que el programa pregunta de las impresoras y el trabajo que manda a
/// una del propio Windows o al correo de impresión.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServicioDeImpresion
{
    /// <summary>Para la contraseña guardada; nulo, sin impresora DNP con contraseña.</summary>
    private readonly Func<string, string?>? _descifrar;
    /// <summary>
    /// This is never null after construction; without one, a default EnviadorDnpWcm is used.
    /// </summary>
    private readonly EnviadorDnpWcm _dnpWcm;

    /// <summary>
    /// Without a decryptor, the WCM password goes as null.
    /// </summary>
    public ServicioDeImpresion() : this(null) { }

    /// <summary>Crea el servicio.</summary>
    /// <param name="descifrar">Cómo leer la contraseña guardada cifrada.</param>
    /// <param name="dnpWcm">
    /// El correo de impresión se inyecta para que las pruebas puedan
    /// cambiarlo; sin él, lo de toda la vida.
    /// </param>
    public ServicioDeImpresion(Func<string, string?>? descifrar, EnviadorDnpWcm? dnpWcm = null)
    {
        _descifrar = descifrar;
        _dnpWcm = dnpWcm ?? new EnviadorDnpWcm();
    }

    /// <summary>Las impresoras instaladas en Windows, por nombre.</summary>
    public static IReadOnlyList<string> Instaladas()
        => [.. PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(n => n)];

    /// <summary>Cierto si hay instalada una con ese nombre exacto.</summary>
    public static bool Existe(string? nombre)
        => !string.IsNullOrWhiteSpace(nombre) && Instaladas().Contains(nombre);

    /// <summary>
    /// El papel al que ESE driver imprime, con sus ajustes aplicados, en
    /// pulgadas.
    ///
    /// Nulo si lo que hay instalado no es de los de Windows, o el nombre
    /// no existe, o el driver no contesta.
    /// </summary>
    public static MedidaDePapel? PapelDelDriver(Impresora impresora)
    {
        if (impresora.Tipo != TipoDeImpresora.Windows || !Existe(impresora.Nombre))
        {
            return null;
        }

        try
        {
            using var documento = new PrintDocument();
            // The name is set first so the driver settings and the default page come from this
            // printer and not from the default one.
            documento.PrinterSettings.PrinterName = impresora.Nombre;
            AjustesDelDriver.Aplicar(documento, impresora.AjustesDelDriver);
            PaperSize papel = documento.DefaultPageSettings.PaperSize;
            // PaperSize is in hundredths of an inch, so 600 x 400 gives 6 x 4 inches. A zero side
            // means the driver gave no size.
            return papel.Width > 0 && papel.Height > 0
                ? MedidaDePapel.DeLados(papel.Width / 100.0, papel.Height / 100.0)
                : null;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or InvalidOperationException
            or ExternalException or ArgumentException)
        {
            // El driver no contesta: no se sabe su papel.
            return null;
        }
    }

    /// <summary>
    /// De una plantilla a una impresora: el papel con el que se va a
    /// imprimir la plantilla y si lo que hay instalado basta, contando
    /// con el papel que dice el driver.
    /// </summary>
    public static PlanDeImpresion Plan(Plantilla? plantilla, Impresora? impresora)
        => CompatibilidadDeImpresion.Evaluar(plantilla, impresora, PapelDelDriver(impresora));

    /// <summary>
    /// Para el botón de Probar: si la impresora de ese nombre responde.
    /// </summary>
    public static string Estado(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return TextosDelNucleo.T("NImp_Estado_SinConfigurar");
        }

        if (!Existe(nombre))
        {
            return TextosDelNucleo.T("NImp_Estado_NoEncontrada");
        }

        // PrinterSettings no sabe de atascos ni de tapas abiertas: se
        // pregunta a Windows igualmente, y si no contesta vale lo de lista.
        bool listaParaImprimir = EstaListaParaImprimir(nombre);
        // Only an explicit offline from Windows blocks "ready". When Windows cannot be asked
        // (null), the PrinterSettings answer stands.
        if (listaParaImprimir && EstadoSegunWindows(nombre) is not { SinConexion: true })
        {
            return TextosDelNucleo.T("NImp_Estado_Lista");
        }

        return TextosDelNucleo.T("NImp_Estado_NoDisponible");
    }

    /// <summary>La situación de una impresora ahora mismo.</summary>
    public static EstadoDeImpresora EstadoActual(Impresora impresora)
    {
        // El correo de impresión no está instalado en Windows: basta con
        // que tenga sus datos puestos.
        if (impresora.Tipo == TipoDeImpresora.DnpWcm)
        {
            // A WCM printer is never reported as connected or offline, only as configured or not.
            return impresora.DnpWcm.Configurada
                ? EstadoDeImpresora.Configurada
                : EstadoDeImpresora.SinConfigurar;
        }

        if (string.IsNullOrWhiteSpace(impresora.Nombre))
        {
            return EstadoDeImpresora.SinConfigurar;
        }

        // «Lista» no es «enchufada»: un atasco o una tapa abierta dejan la
        // impresora válida y el trabajo aceptado sin salir. Windows sí sabe leerlo.
        bool instalada = Existe(impresora.Nombre) && EstaListaParaImprimir(impresora.Nombre);
        return Decidir(instalada, EstadoSegunWindows(impresora.Nombre)?.SinConexion);
    }

    /// <summary>La situación, aparte de las llamadas a Windows, para que el criterio se pruebe.</summary>
    internal static EstadoDeImpresora Decidir(bool instalada, bool? sinConexionSegunWindows)
    {
        if (!instalada)
        {
            return EstadoDeImpresora.SinConexion;
        }

        // Null means Windows did not say, and counts as connected.
        return sinConexionSegunWindows == true
            ? EstadoDeImpresora.SinConexion
            : EstadoDeImpresora.Conectada;
    }

    private static bool EstaListaParaImprimir(string nombre)
    {
        try
        {
            return new PrinterSettings { PrinterName = nombre }.IsValid;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// La incidencia que Windows comunica de una impresora del sistema
    /// («Paper Out», «Cover Open», «Paper Jam»). Nulo si no hay ninguna de
    /// ésas, si es el correo de impresión o si no se le puede preguntar.
    /// </summary>
    public static string? IncidenciaSegunWindows(Impresora impresora)
    {
        if (impresora.Tipo != TipoDeImpresora.DnpWcm && !string.IsNullOrWhiteSpace(impresora.Nombre))
        {
            return Incidencia(EstadoSegunWindows(impresora.Nombre)?.DetectedErrorState);
        }

        return null;
    }

    /// <summary>
    /// El estado que Windows sabe de ese nombre: si está sin conexión y
    /// el error detectado. Nulo si no reconoce la impresora o Windows no
    /// deja preguntar.
    ///
    /// De una consulta a Win32_Printer, que en una impresora de red puede
    /// tardar del orden de un segundo: para contestar a una petición, no
    /// para cada palpito.
    /// </summary>
    private static (bool SinConexion, int? DetectedErrorState)? EstadoSegunWindows(string nombre)
    {
        try
        {
            // The name goes inside a quoted WQL string, escaped by TextoWql. Backslashes are
            // doubled before quotes are escaped, so the added ones are not doubled again:
            // \\srv\foto becomes \\\\srv\\foto, and Sala 'A' becomes Sala \'A\'.
            using var busqueda = new ManagementObjectSearcher(
                "SELECT Name, WorkOffline, PrinterStatus, ExtendedPrinterStatus, " +
                $"DetectedErrorState FROM Win32_Printer WHERE Name = '{TextoWql(nombre)}'");
            using var impresoras = busqueda.Get();
            foreach (ManagementBaseObject impresora in impresoras)
            {
                using (impresora)
                {
                    // The match is repeated in code, ignoring case, and rows with another name are
                    // skipped.
                    if (!string.Equals(impresora["Name"] as string, nombre, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // This is read once because it feeds both the offline decision and the
                    // incidence.
                    int? detectado = Numero(impresora["DetectedErrorState"]);
                    return (
                        SinConexion(
                            impresora["WorkOffline"] is true,
                            Numero(impresora["PrinterStatus"]),
                            Numero(impresora["ExtendedPrinterStatus"]),
                            detectado),
                        detectado);
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
            or COMException)
        {
            // WMI apagado o sin permiso: no se sabe, y una impresora bien
            // metida no se da por mala por eso.
        }

        // This is also reached when no row matches the name.
        return null;
    }

    /// <summary>Del texto de WMI para la consulta de arriba.</summary>
    internal static string TextoWql(string texto) => texto.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>El motivo de que no imprima, si es uno de los que importan aquí; nulo si no.</summary>
    internal static string? Incidencia(int? errorDetectado) => errorDetectado switch
    {
        4 => "Paper Out",
        7 => "Cover Open",
        8 => "Paper Jam",
        _ => null,
    };

    /// <summary>
    /// A null WMI value stays null; any other value is converted with the invariant culture.
    /// </summary>
    private static int? Numero(object? valor)
        => valor is null ? null : Convert.ToInt32(valor, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Sin conexión a partir de lo que Windows dice: trabajar sin conexión,
    /// o el estado, el estado extendido o el error detectado de fuera de línea.
    /// </summary>
    internal static bool SinConexion(
        bool trabajarSinConexion,
        int? estado,
        int? estadoExtendido,
        int? errorDetectado)
        => trabajarSinConexion
            || estado == 7
            || estadoExtendido == 7
            || errorDetectado == 9;

    // ---- Imprimir ------------------------------------------------------

    /// <summary>
    /// Manda a imprimir una imagen.
    ///
    /// <paramref name="impresora"/> es la impresora de la plantilla elegida;
    /// el trabajo se manda a ésa.
    ///
    /// Si es de las del programa (DNP), el trabajo va a su correo (ver
    /// EnviadorDnpWcm), con la imagen apaisada girada a vertical.
    /// Si no, al spooler de Windows, lo de siempre.
    /// </summary>
    public ResultadoDeEnvio Imprimir(
        string rutaDeImagen,
        Impresora impresora,
        int hojas = 1,
        bool rotarParaEncajar = true,
        Action<AvanceDelTrabajo>? alAvanzar = null)
    {
        if (impresora.Tipo == TipoDeImpresora.DnpWcm)
        {
            // Zero or negative sheets count as success, with nothing sent and nothing rotated.
            if (hojas < 1)
            {
                return new ResultadoDeEnvio(Correcto: true, Hojas: 0);
            }

            // WCM no gira la imagen él solo: la apaisada se le manda ya girada.
            string? giro = GirarSiEsApaisada(rutaDeImagen);
            // The rotated copy is a temporary file of this call, and it is deleted even if sending
            // throws.
            try
            {
                // When there is no rotated copy, because the image is portrait or could not be
                // rotated, the original is sent.
                return ImprimirEnWcm(giro ?? rutaDeImagen, impresora, hojas, alAvanzar);
            }
            finally
            {
                if (giro is not null)
                {
                    BorrarSinFallar(giro);
                }
            }
        }

        return ImprimirPorWindows(rutaDeImagen, impresora, hojas, rotarParaEncajar);
    }

    /// <summary>
    /// Comprueba que el correo de impresión recibe.
    /// </summary>
    /// <param name="impresora">La impresora del programa, con sus ajustes tal y como están.</param>
    public ResultadoDeEnvio ComprobarConexionDelWcm(Impresora impresora)
    {
        string? contrasena = _descifrar?.Invoke(impresora.DnpWcm.ContrasenaCifrada);
        return _dnpWcm.ComprobarConexion(impresora.DnpWcm, contrasena);
    }

    private ResultadoDeEnvio ImprimirEnWcm(
        string rutaDeImagen, Impresora impresora, int hojas, Action<AvanceDelTrabajo>? alAvanzar)
    {
        string? contrasena = _descifrar?.Invoke(impresora.DnpWcm.ContrasenaCifrada);

        // El papel según los lados del fichero, si la impresora tiene más de uno.
        var ajustes = AjustesParaElFichero(impresora.DnpWcm, rutaDeImagen);

        // El sello que acuña el envío es el hilo del seguimiento; sin quien
        // escuche o sin servidor no se sigue.
        Action<string>? alSellar = alAvanzar is not null
            && !string.IsNullOrWhiteSpace(ajustes.Servidor)
                ? sello => SeguimientoDeTrabajoWcm.Iniciar(
                    ajustes.Servidor, sello, hojas, alAvanzar)
                : null;

        // Without alSellar no tracking starts. With it, tracking gets hojas as the copy count.
        return _dnpWcm.Enviar(rutaDeImagen, ajustes, contrasena, hojas, 0, null, default, alSellar);
    }

    /// <summary>La apaisada, girada a vertical en un fichero temporal; nulo si ya es vertical o no se puede.</summary>
    internal static string? GirarSiEsApaisada(string rutaDeImagen)
    {
        try
        {
            using Image original = Image.FromFile(rutaDeImagen);
            // A square image counts as portrait and is sent as is.
            if (original.Width <= original.Height)
            {
                return null;
            }

            // A new Guid per call keeps concurrent prints from sharing the temporary file. The
            // caller deletes it.
            string destino = Path.Combine(Path.GetTempPath(), $"torvotec_giro_{Guid.NewGuid():N}.png");
            original.RotateFlip(RotateFlipType.Rotate90FlipNone);
            original.Save(destino, ImageFormat.Png);
            return destino;
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException
            or ArgumentException or ExternalException or UnauthorizedAccessException)
        {
            // La mandará tal cual.
            return null;
        }
    }

    private static void BorrarSinFallar(string ruta)
    {
        try
        {
            File.Delete(ruta);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Se queda en TEMP.
        }
    }

    private ResultadoDeEnvio ImprimirPorWindows(
        string rutaDeImagen, Impresora impresora, int hojas, bool rotarParaEncajar)
    {
        // An empty file fails like a missing one, and this is checked before the printer.
        if (!File.Exists(rutaDeImagen) || new FileInfo(rutaDeImagen).Length == 0)
        {
            return new ResultadoDeEnvio(false, 0,
                TextosDelNucleo.T("NImp_FicheroNoExiste", rutaDeImagen));
        }

        if (!Existe(impresora.Nombre))
        {
            return new ResultadoDeEnvio(false, 0,
                TextosDelNucleo.T("NImp_NoInstalada", impresora.Nombre));
        }

        // Unlike the WCM path, zero sheets only count as success once the file and printer checks
        // pass.
        if (hojas < 1)
        {
            return new ResultadoDeEnvio(Correcto: true, Hojas: 0);
        }

        try
        {
            using Image imagen = Image.FromFile(rutaDeImagen);
            using var documento = new PrintDocument();
            documento.PrinterSettings.PrinterName = impresora.Nombre;
            AjustesDelDriver.Aplicar(documento, impresora.AjustesDelDriver);
            // Copies is a short, so 40000 sheets are asked for as 32767 copies.
            documento.PrinterSettings.Copies = (short)Math.Min(hojas, short.MaxValue);
            documento.DocumentName = Path.GetFileNameWithoutExtension(rutaDeImagen) ?? "TorvoTec";

            // La foto va contra la página entera, sin márgenes.
            documento.OriginAtMargins = false;
            documento.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

            // imagen stays alive until Print returns because both live in this using scope.
            documento.PrintPage += (_, e) => Pintar(e, imagen, rotarParaEncajar, impresora);

            // Print spools synchronously. Printer or image errors come back as the message of a
            // failed result.
            documento.Print();
            return new ResultadoDeEnvio(Correcto: true, Hojas: hojas);
        }
        catch (Exception ex) when (ex is InvalidPrinterException or IOException
            or InvalidOperationException or OutOfMemoryException or ArgumentException or ExternalException)
        {
            return new ResultadoDeEnvio(false, 0, ex.Message);
        }
    }

    /// <summary>
    /// Los ajustes con los que va el fichero enviado al correo de impresión.
    ///
    /// Si la impresora admite más de un papel, va al que casa con los lados
    /// de la imagen; si es el principal, o ninguno, o la imagen no se abre,
    /// van los ajustes tal cual.
    /// </summary>
    internal static AjustesDnpWcm AjustesParaElFichero(AjustesDnpWcm ajustes, string rutaDeImagen)
    {
        // With one paper or none there is nothing to choose.
        if (ajustes.Papeles().Count < 2)
        {
            return ajustes;
        }

        try
        {
            using FileStream fichero = File.OpenRead(rutaDeImagen);
            using Image imagen = Image.FromStream(fichero, false, false);
            string? papel = CompatibilidadDeImpresion.PapelParaElFichero(ajustes, imagen.Width, imagen.Height);
            // Names are compared normalised, so the main paper written another way does not count
            // as a change.
            if (papel is null
                || EnviadorDnpWcm.NormalizarFormato(papel) == EnviadorDnpWcm.NormalizarFormato(ajustes.Formato))
            {
                return ajustes;
            }

            RegistroDeImpresoras.Anotar(
                $"WCM: el fichero {imagen.Width}x{imagen.Height} va al papel {papel} (el principal es {ajustes.Formato}).");
            // A copy is changed so the caller's settings keep their main paper.
            AjustesDnpWcm copia = ajustes.Copia();
            copia.Formato = papel;
            return copia;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OutOfMemoryException
            or UnauthorizedAccessException or ExternalException)
        {
            return ajustes;
        }
    }

    private static void Pintar(
        PrintPageEventArgs e, Image imagen, bool rotarParaEncajar, Impresora? impresora)
    {
        Graphics? lienzo = e.Graphics;
        // Without Graphics nothing is drawn and HasMorePages stays false.
        if (lienzo is null)
        {
            return;
        }

        Rectangle paginaRectangle = e.PageBounds;
        lienzo.InterpolationMode = InterpolationMode.HighQualityBicubic;
        lienzo.PixelOffsetMode = PixelOffsetMode.HighQuality;
        lienzo.SmoothingMode = SmoothingMode.HighQuality;

        // El origen del driver está en el margen físico: se lleva a la
        // esquina de la hoja.
        lienzo.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
        // The destination is in sheet coordinates, which are valid after the hard-margin shift.
        Rectangle destino = AlineacionDeImpresion.DestinoPara(paginaRectangle, impresora);
        RegistroDeImpresoras.Anotar(
            $"Driver: página {paginaRectangle.Width}x{paginaRectangle.Height}, " +
            $"imprimible {e.PageSettings.PrintableArea.Width:0}x{e.PageSettings.PrintableArea.Height:0}, " +
            $"margen físico {e.PageSettings.HardMarginX:0}x{e.PageSettings.HardMarginY:0}, " +
            $"imagen {imagen.Width}x{imagen.Height}, destino {destino.Width}x{destino.Height}.");

        // Si la foto encaja mejor girada, va tumbada.
        if (rotarParaEncajar && AlineacionDeImpresion.NecesitaGiro(imagen.Size, paginaRectangle.Size))
        {
            // Rotation is about the centre of the destination. The rectangle has its width and
            // height swapped so that, turned 90 degrees, it fills the destination. For example, a
            // 600 x 400 destination at the origin moves to (300, 200) and draws (-200, -300, 400,
            // 600).
            lienzo.TranslateTransform(destino.X + destino.Width / 2f, destino.Y + destino.Height / 2f);
            lienzo.RotateTransform(90);
            var centrado = new Rectangle(
                -destino.Height / 2, -destino.Width / 2, destino.Height, destino.Width);
            Dibujar(lienzo, imagen, centrado);
            // This also drops the hard-margin shift; nothing else is drawn on this page.
            lienzo.ResetTransform();
        }
        else
        {
            Dibujar(lienzo, imagen, destino);
        }

        // There is one page per job; the number of sheets comes from Copies.
        e.HasMorePages = false;
    }

    private static void Dibujar(Graphics lienzo, Image imagen, Rectangle destino)
    {
        // En los bordes el muestreo pide píxeles de fuera de la imagen; en
        // espejo repiten el borde en lugar de dejar una línea.
        using var atributos = new ImageAttributes();
        atributos.SetWrapMode(WrapMode.TileFlipXY);
        lienzo.DrawImage(imagen, destino, 0, 0, imagen.Width, imagen.Height,
            GraphicsUnit.Pixel, atributos);
    }
}
