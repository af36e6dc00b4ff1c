/*
 * Holds the application's settings state and a set of helpers that drive and inspect the booth
 * window during automated runs. Settings are read from disk by CargarAjustes, normalized, and
 * saved by GuardarAjustes, which ignores IO errors. PrepararLosDispositivos ties those settings to
 * every event that RepositorioDeEventos reads, through its AlLeer hook. The test helpers sign in
 * with a test account, poll the window until it reaches a state, type sample input, pick a sample
 * AI style, and save screenshots with Guardar, which reads the shared TamanoDeCaptura and
 * EscalaDeCaptura. Other helpers build a sample screen design and a sample strip template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;
using TorvoTec.Printing;
using TorvoTec.Storage;

namespace TorvoTec.App;

public partial class App : Application
{
    /// <summary>La plantilla de una sola foto en papel de retrato 10x15.</summary>
    private static readonly Plantilla Portrait = PlantillasPredeterminadas.Todas
        .First(p => p.NumeroDeFotos == 1 && p.TamanoPapel == TamanoPapel.CuatroPorSeis);

    /// <summary>La carpeta de datos que usa la aplicación ahora.</summary>
    public static string CarpetaDeDatosEnUso { get; private set; } = RutasDeDatos.EventosPorDefecto;

    /// <summary>Los ajustes actuales en memoria.</summary>
    public static AjustesAplicacion Ajustes { get; private set; } = new();

    /// <summary>La versión de la aplicación.</summary>
    public static string Version { get; } = ConstruirVersion();
    /// <summary>
    /// Target size in device-independent units that Guardar uses when a framed window is smaller
    /// than this. The default is 1500 by 900.
    /// </summary>
    private static (double ancho, double alto) TamanoDeCaptura = (1500, 900);
    /// <summary>
    /// Multiplies both the bitmap pixel size and the DPI in Guardar. At 1 a 1500x900 capture is
    /// 1500x900 pixels at 96 DPI; at 2 it becomes 3000x1800 pixels at 192 DPI.
    /// </summary>
    private static double EscalaDeCaptura = 1;
    private static string _idDeDiagnostico = "";

    /// <summary>Una cámara que no es el servicio de cámara se da por conectada.</summary>
    private static bool CameraConnected(IFuenteDeCamara camera) =>
        camera is not ServicioDeCamara servicio || servicio.UltimoEstado is { Conectada: true };

    /// <summary>
    /// Entra con la cuenta de pruebas (restaurando la sesión o con las variables de
    /// entorno) y escribe el saldo. Devuelve el motivo si no entra, o nada.
    /// </summary>
    private static async Task<string?> SignInForTestAsync(Window ventana)
    {
        // Starts true only when no session is open, so a restore is attempted only then. An
        // already open session skips both the restore and the notification below.
        bool restaurada = !Cuenta.EstaIniciada;
        if (restaurada)
        {
            restaurada = (await Cuenta.RestaurarSesionAsync(default)).Exito;
        }

        // A successful restore notifies listeners and closes the menu. The cast means the window
        // passed in must be a VentanaCabina.
        if (restaurada)
        {
            AvisarCuentaCambiada();
            ((VentanaCabina)ventana).CerrarMenu();
        }

        // Still no session here means the restore failed or returned no session, so the code falls
        // back to credentials from the environment.
        if (!Cuenta.EstaIniciada)
        {
            string? correo = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CORREO");
            string? clave = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CLAVE");
            // Both variables must be non-empty; otherwise the reason is returned and no sign-in is
            // attempted.
            if (string.IsNullOrEmpty(correo) || string.IsNullOrEmpty(clave))
            {
                return "faltan TORVOTEC_PRUEBA_CORREO / TORVOTEC_PRUEBA_CLAVE";
            }

            ResultadoDeCuenta<SesionDeCuenta> entrada = await Cuenta.IniciarSesionAsync(correo, clave, false, default);
            if (!entrada.Exito)
            {
                return "no entra: " + entrada.Motivo;
            }

            AvisarCuentaCambiada();
            ((VentanaCabina)ventana).CerrarMenu();
        }

        // The balance is read on every path that got a session. A failed read is only printed, and
        // the method still returns null, which the caller treats as success.
        AiResult<int> saldo = await Cuenta.GetSnapCoinBalanceAsync(default);
        Console.WriteLine("Saldo de SnapCoins antes: " + (saldo.Success ? saldo.Value.ToString() : saldo.Reason));
        return null;
    }

    /// <summary>Espera a que la cabina pida el estilo con IA, la captura y elige uno de muestra.</summary>
    private static async Task PickSampleAiStyleAsync(VentanaCabina ventana, string rutaDeSalida)
    {
        // Polls up to 100 times, 100 ms apart, so it waits about 10 seconds for the window to ask
        // for a style.
        for (int i = 0; i < 100 && !ventana.AsksForAiStyle; i++)
        {
            await Task.Delay(100);
        }

        // On timeout it returns without taking a screenshot or choosing a style.
        if (!ventana.AsksForAiStyle)
        {
            return;
        }

        // The screenshot is taken 1.2 s after the request is seen. ChangeExtension with null
        // removes the extension, so "out/run.png" becomes "out/run-elige.png".
        await Task.Delay(1200);
        Guardar(ventana, Path.ChangeExtension(rutaDeSalida, null) + "-elige.png");
        ventana.PickAiStyleForTest(new AiStyleChoice
        {
            Ref = "pt_pirate",
            Name = "Pirate",
            PresetIds = ["pt_pirate"],
        });
    }

    /// <summary>
    /// El logo de muestra: el de la variable de entorno si existe, o uno dibujado en
    /// la carpeta temporal.
    /// </summary>
    private static string LogoDeMuestra()
    {
        // The variable is used only if it points to an existing file. Otherwise a logo is drawn
        // again on every call.
        string? propio = Environment.GetEnvironmentVariable("TORVOTEC_LOGO_DE_MUESTRA");
        if (propio is not null && File.Exists(propio))
        {
            return propio;
        }

        // A fixed temporary path, so each call overwrites the previous sample logo.
        string ruta = Path.Combine(Path.GetTempPath(), "torvotec-logo-de-muestra.png");
        using SKBitmap lienzo = new(900, 260, false);
        using (SKCanvas canvas = new(lienzo))
        {
            canvas.Clear(SKColors.Transparent);
            using SKPaint circulo = new() { Color = new SKColor(20, 110, 190), IsAntialias = true };
            // A circle centred at (130,130) with radius 110 spans 20 to 240 vertically, so it fits
            // inside the 260-pixel-high canvas.
            canvas.DrawCircle(130, 130, 110, circulo);
            using SKTypeface letra = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
            using SKPaint nombre = new()
            {
                Color = new SKColor(30, 40, 60),
                IsAntialias = true,
                Typeface = letra,
                TextSize = 120,
            };
            canvas.DrawText("Acme", 270, 170, nombre);
            using SKPaint inicial = new()
            {
                Color = SKColors.White,
                IsAntialias = true,
                Typeface = letra,
                TextSize = 130,
                TextAlign = SKTextAlign.Center,
            };
            // The centred initial is drawn after the circle, at the same x of 130, so it sits on
            // top of the circle.
            canvas.DrawText("A", 130, 175, inicial);
        }

        using SKData datos = SKImage.FromBitmap(lienzo).Encode(SKEncodedImageFormat.Png, 100);
        // Writes the encoded PNG bytes to the temporary path, which is then returned to the
        // caller.
        File.WriteAllBytes(ruta, datos.ToArray());
        return ruta;
    }

    /// <summary>
    /// Espera a que la cabina pida el nombre, prueba el filtro de palabras (fuera de
    /// una secuencia) y escribe letra a letra un nombre y un mensaje de muestra.
    /// </summary>
    private static async Task RellenarElNombreDeMuestraAsync(VentanaCabina ventana, string rutaDeSalida)
    {
        const string nombre = "Carlos";
        const string mensaje = "¡Qué noche tan bonita, gracias por invitarnos!";

        // Waits up to about 10 seconds, 100 ms per check, for the window to ask for the name.
        for (int i = 0; i < 100 && !ventana.PideElNombre; i++)
        {
            await Task.Delay(100);
        }

        if (!ventana.PideElNombre)
        {
            return;
        }

        // The word-filter check runs only when no command-line argument is exactly "--secuencia".
        if (!Environment.GetCommandLineArgs().Contains("--secuencia"))
        {
            // Submits the sample name with an insult as the message. A working filter leaves the
            // name prompt open and shows a warning.
            ventana.EscribirElNombreDeMuestra(nombre, "eres un gilipollas");
            ventana.ConfirmarElNombreDeMuestra();
            await Task.Delay(300);
            Guardar(ventana, Path.ChangeExtension(rutaDeSalida, null) + "-filtro.png");
            // Pass requires both flags: the window still asks for the name and it shows the
            // warning.
            Console.WriteLine(ventana.PideElNombre && ventana.AvisaDelNombre
                ? "Filtro de palabras: el insulto no pasa y se avisa al invitado."
                : "FALLO: el filtro de palabras dejó pasar el insulto o no avisó.");
        }

        await Task.Delay(700);
        // Types the name one prefix at a time ("C", "Ca", …), 110 ms apart, with an empty message.
        // Six letters take about 0.66 s.
        for (int i = 1; i <= nombre.Length; i++)
        {
            ventana.EscribirElNombreDeMuestra(nombre.Substring(0, i), string.Empty);
            await Task.Delay(110);
        }

        // Types the message the same way at 55 ms per character, keeping the full name. The
        // 46-character message takes about 2.5 s.
        for (int i = 1; i <= mensaje.Length; i++)
        {
            ventana.EscribirElNombreDeMuestra(nombre, mensaje.Substring(0, i));
            await Task.Delay(55);
        }

        await Task.Delay(600);
        // The screenshot is taken before confirming, so it shows the filled-in form.
        Guardar(ventana, Path.ChangeExtension(rutaDeSalida, null) + "-nombre.png");
        ventana.ConfirmarElNombreDeMuestra();
    }

    /// <summary>
    /// Guarda la ventana como PNG. Una ventana con marco más pequeña que el tamaño de
    /// captura se compone a ese tamaño antes.
    /// </summary>
    private static void Guardar(Window ventana, string ruta)
    {
        // Sizes are truncated to whole units. A window that has not been laid out, with a size of
        // 0, is not saved at all.
        int ancho = (int)ventana.ActualWidth;
        int alto = (int)ventana.ActualHeight;
        if (ancho <= 0 || alto <= 0)
        {
            return;
        }

        Visual raiz = ventana;
        // Only a framed window whose content is a FrameworkElement and is more than one unit
        // smaller than the capture size in either dimension is re-laid out. For example, a
        // 1480x880 window with a 1500x900 target has its content measured and arranged at
        // 1500x900, then rendered alone without the window frame. The content keeps that new
        // layout afterwards.
        if (ventana.WindowStyle != WindowStyle.None
            && ventana.Content is FrameworkElement contenido
            && (TamanoDeCaptura.alto > alto + 1 || TamanoDeCaptura.ancho > ancho + 1))
        {
            ancho = (int)TamanoDeCaptura.ancho;
            alto = (int)TamanoDeCaptura.alto;
            contenido.Measure(new Size(ancho, alto));
            contenido.Arrange(new Rect(0, 0, ancho, alto));
            raiz = contenido;
        }

        // Pixel sizes are rounded after scaling, and the DPI is scaled by the same factor so the
        // rendered content fills the bitmap.
        RenderTargetBitmap imagen = new(
            (int)Math.Round(ancho * EscalaDeCaptura),
            (int)Math.Round(alto * EscalaDeCaptura),
            96 * EscalaDeCaptura,
            96 * EscalaDeCaptura,
            PixelFormats.Pbgra32);
        imagen.Render(raiz);
        PngBitmapEncoder png = new();
        png.Frames.Add(BitmapFrame.Create(imagen));
        // Creates the parent folder if needed before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        using FileStream salida = File.Create(ruta);
        png.Save(salida);
    }

    /// <summary>Un diseño de muestra para las pantallas de inicio y de captura.</summary>
    private static void PrepararDisenoDeMuestra(Pantallas pantallas)
    {
        // The design assumes a 1920x1080 screen. The background rectangle below covers the whole
        // screen in the same colour as Fondo.
        pantallas.Colores.Fondo = "#F4F1EA";
        pantallas.Inicio.Capas.Add(new CapaFigura
        {
            Id = "fondo",
            Nombre = "Fondo",
            Forma = "rectangulo",
            ColorRelleno = "#F4F1EA",
            X = 0,
            Y = 0,
            Ancho = 1920,
            Alto = 1080,
        });
        pantallas.Inicio.Capas.Add(new CapaTexto
        {
            Id = "titulo",
            Nombre = "Título",
            Texto = "TorvoTec",
            Fuente = "Segoe UI",
            Negrita = true,
            Tamano = 220,
            Color = "#2B1B17",
            X = 160,
            Y = 300,
            Ancho = 1600,
            Alto = 300,
        });
        pantallas.Inicio.Capas.Add(new CapaTexto
        {
            Id = "pie",
            Nombre = "Pie",
            Texto = "@cabinademo        www.cabina-demo.example",
            Fuente = "Segoe UI",
            Negrita = true,
            Tamano = 54,
            Color = "#2B1B17",
            X = 100,
            Y = 940,
            Ancho = 1720,
            Alto = 90,
        });
        // Turns on the booth mode icons and adds a photo icon spanning x 830 to 1070, below the
        // title and above the footer.
        pantallas.Inicio.MostrarIconosDeCabina = true;
        pantallas.Inicio.Capas.Add(new CapaIconoDeModo
        {
            Id = "icono-foto",
            Nombre = "Icono Foto",
            Modo = ModoCaptura.Foto,
            ColorFondo = "#2B1B17",
            ColorIcono = "#F4F1EA",
            ColorTexto = "#2B1B17",
            X = 830,
            Y = 570,
            Ancho = 240,
            Alto = 310,
        });
        // A white headline across the top of the capture screen.
        pantallas.Captura.Capas.Add(new CapaTexto
        {
            Id = "rotulo",
            Nombre = "Rótulo",
            Texto = "¡MIRA A LA CÁMARA Y NO TE MUEVAS!",
            Fuente = "Segoe UI",
            Negrita = true,
            Tamano = 72,
            Color = "#FFFFFF",
            X = 160,
            Y = 40,
            Ancho = 1600,
            Alto = 110,
        });
    }

    /// <summary>Vacía la carpeta y guarda en ella una plantilla de tira de muestra.</summary>
    private static RepositorioDePlantillas PrepararPlantillaDeMuestra(string carpeta)
    {
        // Deletes the folder and everything in it, so any templates already stored there are lost.
        if (Directory.Exists(carpeta))
        {
            Directory.Delete(carpeta, true);
        }

        RepositorioDePlantillas plantillas = new(carpeta);
        Plantilla tira = plantillas.Crear("Boda Lucía & Martín - tira", TamanoPapel.DosPorSeis);
        // Three 600x450 photo slots with 20-unit gaps (y at 0, 470 and 940, ending at 1390). The
        // title, date, QR code and handle are stacked below, down to y 1760.
        tira.Capas.AddRange(
        [
            new CapaFoto { Id = "f1", Indice = 1, X = 0, Y = 0, Ancho = 600, Alto = 450 },
            new CapaFoto { Id = "f2", Indice = 2, X = 0, Y = 470, Ancho = 600, Alto = 450 },
            new CapaFoto { Id = "f3", Indice = 3, X = 0, Y = 940, Ancho = 600, Alto = 450 },
            new CapaTexto
            {
                Id = "t1",
                Texto = "Lucía & Martín",
                X = 40,
                Y = 1430,
                Ancho = 520,
                Alto = 70,
                Tamano = 46,
                Negrita = true,
                Color = "#1B1B1B",
            },
            new CapaDatoSesion
            {
                Id = "d1",
                Campo = "fecha",
                X = 40,
                Y = 1510,
                Ancho = 520,
                Alto = 40,
                Tamano = 26,
                Color = "#5A5A5A",
            },
            new CapaCodigoQr
            {
                Id = "q1",
                Contenido = "https://cabina-demo.example",
                X = 225,
                Y = 1560,
                Ancho = 150,
                Alto = 150,
            },
            new CapaTexto
            {
                Id = "t2",
                Texto = "@cabinademo",
                X = 40,
                Y = 1720,
                Ancho = 520,
                Alto = 40,
                Tamano = 24,
                Color = "#1B1B1B",
            },
        ]);
        // Saves the template together with the layers added after Crear.
        plantillas.Guardar(tira);
        return plantillas;
    }

    /// <summary>La carpeta elegida si se puede usar; si no, la predeterminada.</summary>
    private static string ResolverLaCarpetaDeDatos(string elegida) =>
        Vistas.PaginaGeneral.CarpetaUtilizable(elegida) ? elegida : RutasDeDatos.EventosPorDefecto;

    /// <summary>
    /// Lee los ajustes del disco, o crea unos con el idioma del instalador o del
    /// sistema; migra el PIN y apaga la exportación sin carpeta.
    /// </summary>
    private static AjustesAplicacion CargarAjustes()
    {
        // When nothing usable is read, new settings are created. Their interface language comes
        // from the installer preferences, or, failing that, from the current UI culture name.
        AjustesAplicacion ajustes =
            GuardadoSeguro.LeerConvertido<AjustesAplicacion>(RutaDeAjustes, JsonTorvoTec.Deserializar<AjustesAplicacion>)
            ?? new AjustesAplicacion
            {
                IdiomaDeLaInterfaz = IdiomaDelSistema.DelInstalador(RutasDeDatos.RutaDePreferencias)
                    ?? IdiomaDelSistema.Elegir(System.Globalization.CultureInfo.CurrentUICulture.Name),
            };

        // Migrar returns null when there is nothing to replace, so only a non-null result
        // overwrites the stored PIN.
        string? pin = SeguridadDelPin.Migrar(ajustes.PinDeSeguridad);
        if (pin is not null)
        {
            ajustes.PinDeSeguridad = pin;
        }

        // Export cannot stay enabled without a folder. This is enforced on every load, not only
        // when settings are created.
        if (ajustes.Exportacion.SinCarpeta)
        {
            ajustes.Exportacion.Habilitada = false;
        }

        return ajustes;
    }

    /// <summary>
    /// Saves the in-memory Ajustes; an IOException is ignored by GuardarAjustes.
    /// </summary>
    public static void GuardarAjustesAhora() => GuardarAjustes(Ajustes);

    /// <summary>
    /// Prepara los dispositivos de los ajustes con los eventos del repositorio y hace
    /// que cada evento leído reciba los dispositivos.
    /// </summary>
    internal static void PrepararLosDispositivos(RepositorioDeEventos repositorio, bool guardar = true)
    {
        // The hook is cleared before listing, so events read during preparation do not get the
        // devices applied to them halfway through.
        RepositorioDeEventos.AlLeer = null;
        // The non-short-circuit & makes PrepararDispositivos run even when guardar is false. A
        // save happens only when it returns true and guardar is true.
        if (Ajustes.PrepararDispositivos(repositorio.Listar()) & guardar)
        {
            GuardarAjustesAhora();
        }

        // Reinstalled afterwards, so every event read from now on receives the prepared devices.
        RepositorioDeEventos.AlLeer = Ajustes.AplicarDispositivos;
    }

    private static void GuardarAjustes(AjustesAplicacion ajustes)
    {
        // Only IOException is swallowed; any other exception reaches the caller.
        try
        {
            GuardadoSeguro.Escribir(RutaDeAjustes, JsonTorvoTec.Serializar(ajustes));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Anota en el registro las excepciones que nadie recoge.</summary>
    private void PonerLaRedDeSeguridad()
    {
        // UI-thread exceptions are logged and marked handled, so the application keeps running.
        DispatcherUnhandledException += (_, e) =>
        {
            RegistroEnDisco.Anotar("fallo",
                $"Excepción sin recoger: {e.Exception.GetType().Name}: {e.Exception.Message}\n{e.Exception.StackTrace}");
            e.Handled = true;
        };
        // Domain-level exceptions are only logged; exception objects that are not Exception
        // instances are not logged.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception fallo)
            {
                RegistroEnDisco.Anotar("fallo",
                    $"Excepción fatal: {fallo.GetType().Name}: {fallo.Message}\n{fallo.StackTrace}");
            }
        };
        // Marking the exception observed stops it from being treated as unhandled after it is
        // logged.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            RegistroEnDisco.Anotar("fallo", "Tarea fallida sin vigilar: " + e.Exception.Message);
            e.SetObserved();
        };
    }

    /// <summary>El id de la cuenta abierta, o nada.</summary>
    internal static string? IdDeLaCuenta() => Cuenta.SesionActual?.UsuarioId;

    /// <summary>Lo que devuelva <paramref name="read"/> antes de que pasen los segundos, o nada.</summary>
    internal static async System.Threading.Tasks.Task<T?> ConLímite<T>(Func<T?> read, int seconds)
        where T : class
    {
        // Makes seconds×4 reads, 250 ms apart. A value of 0 or less for seconds means no read at
        // all, and the method returns null.
        for (int i = 0; i < seconds * 4; i++)
        {
            if (read() is { } value)
            {
                return value;
            }

            await System.Threading.Tasks.Task.Delay(250);
        }

        return null;
    }

    /// <summary>Imita un click sobre el botón.</summary>
    internal static void Press(System.Windows.Controls.Primitives.ButtonBase button) =>
        button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));


    /// <summary>
    /// A fixed 400 ms pause between scripted steps.
    /// </summary>
    internal static async System.Threading.Tasks.Task Beat() => await System.Threading.Tasks.Task.Delay(400);

    /// <summary>Nombre y botones de cada icono del invitado.</summary>
    internal static List<(
        string Nombre,
        System.Windows.Controls.Button Mas,
        System.Windows.Controls.Button? Menos
    )> IconosDelInvitado(Vistas.PaginaCaptura page) =>
    [
        .. page.IconosDelInvitado.Children.OfType<System.Windows.Controls.Grid>().Select(g =>
        {
            // The first button in each Grid is treated as the add button and named by its
            // automation name; the second, if any, as the remove button. A Grid with no buttons
            // throws at botones[0].
            List<System.Windows.Controls.Button> botones = [.. g.Children.OfType<System.Windows.Controls.Button>()];
            return (
                System.Windows.Automation.AutomationProperties.GetName(botones[0]),
                botones[0],
                botones.Count > 1 ? botones[1] : null
            );
        }),
    ];

    /// <summary>El botón de la bandeja para añadir que lleva escrito el nombre del modo.</summary>
    internal static System.Windows.Controls.Button? ModoDelInvitado(
        Vistas.PaginaCaptura page,
        ModoCaptura mode
    ) =>
        page.BandejaParaAnadir.Children.OfType<System.Windows.Controls.Button>()
            .FirstOrDefault(b => Descendientes<System.Windows.Controls.TextBlock>(b).Any(t => t.Text == Textos.ModeName(mode)));

    /// <summary>La pestaña de experiencia que lleva escrito el nombre del modo.</summary>
    internal static System.Windows.Controls.Button? ModoDelEncargado(Vistas.PaginaCaptura page,
        ModoCaptura mode) =>
        page.PestanasDeExperiencia.Children.OfType<System.Windows.Controls.Button>()
            .FirstOrDefault(b => Descendientes<System.Windows.Controls.TextBlock>(b).Any(t => t.Text == Textos.ModeName(mode)));

    /// <summary>Lo que hay escrito bajo un elemento, sea cual sea su forma.</summary>
    internal static IEnumerable<string> TextoDelBoton(System.Windows.DependencyObject root) =>
        Descendientes<System.Windows.Controls.TextBlock>(root).Select(t => t.Text);

    /// <summary>
    /// Las tarjetas de modo visibles: su nombre si hay una, "ninguna" si no hay, o
    /// los nombres unidos con "+".
    /// </summary>
    internal static string ModosPresentes(Vistas.PaginaCaptura page)
    {
        // Checks a fixed list of seven cards. Only Visible counts; Hidden and Collapsed cards are
        // both left out.
        List<string> presentes = [.. new (string Nombre, System.Windows.FrameworkElement Tarjeta)[]
            {
                ("Foto", page.TarjetaFoto),
                ("FotoIa", page.TarjetaFotoIa),
                ("Gif", page.TarjetaGif),
                ("Boomerang", page.TarjetaBoomerang),
                ("Video", page.TarjetaVideo),
                ("Sticker", page.TarjetaSticker),
                ("Caricatura", page.TarjetaCaricatura),
            }.Where(c => c.Tarjeta.Visibility == Visibility.Visible)
            .Select(c => c.Nombre)];
        // For example, if Foto and Gif are visible, the result is "Foto+Gif".
        return presentes.Count switch { 1 => presentes[0], 0 => "ninguna", _ => string.Join("+", presentes) };
    }

    /// <summary>El saldo y las pruebas gratis que quedan, o nada si no se pudo leer el saldo.</summary>
    internal static async Task<(int saldo, int invitacionesQuedan)?> SaldoYOferta()
    {
        // The two calls run one after another, and the offer is fetched even if the balance
        // failed. The result is null only when the balance failed.
        AiResult<int> balance = await Cuenta.GetSnapCoinBalanceAsync();
        AiResult<AiPrice> oferta = await Cuenta.GetAiOfferAsync(AiStyleProduct);
        return balance.Success ? (balance.Value, AiPreflight.FreeTrialsLeft(oferta)) : null;
    }

    /// <summary>
    /// After the loop the condition is checked once more, so with seconds at 0 it is still
    /// evaluated one time.
    /// </summary>
    internal static async Task<bool> Hasta(Func<bool> condicion, int segundos)
    {
        for (int i = 0; i < segundos * 4; i++)
        {
            if (condicion()) return true;
            await Task.Delay(250);
        }

        return condicion();
    }

    /// <summary>
    /// Unlike the bool overload, there is no final read after the loop. The last read is followed
    /// by a 250 ms wait and then null.
    /// </summary>
    internal static async Task<T?> Hasta<T>(Func<T?> read, int seconds) where T : class
    {
        for (int i = 0; i < seconds * 4; i++)
        {
            if (read() is { } v)
            {
                return v;
            }

            await Task.Delay(250);
        }

        return null;
    }

    /// <summary>
    /// Same polling as the bool Hasta: seconds×4 checks 250 ms apart plus one last check.
    /// </summary>
    internal static async Task<bool> HastaQue(Func<bool> condicion, int segundos)
    {
        for (int i = 0; i < segundos * 4; i++)
        {
            if (condicion()) return true;
            await Task.Delay(250);
        }

        return condicion();
    }

    /// <summary>
    /// Null means no warning. Otherwise a failure type, any non-empty incident text, or the
    /// paper-out stage each count as an incident.
    /// </summary>
    internal static bool AvisaDeIncidencia(ProgresoDeImpresion? p) =>
        p is not null && (p.Tipo == TipoDeProgreso.Fallo || !string.IsNullOrEmpty(p.Incidencia) || p.Etapa == EtapaDelTrabajo.PapelAcabado);
}
