using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TorvoTec.App.Cabina;
using TorvoTec.Core;
using TorvoTec.Core.Modelo;
using TorvoTec.Camera;
using TorvoTec.Cuenta;
using TorvoTec.Storage;

namespace TorvoTec.App;

public partial class App : Application
{
    private const string AiStyleProduct = "ai_photo_style";
    internal const string AiTestPreset = "pr_chef";

    private static ConfiguracionImpresion? _impresionDelEquipo;
    private static ServicioDeCuenta? _cuenta;
    private bool _soloDesinstalar;
    private static Evento? _eventoDeDiagnostico;

    private static void PrepararLaPruebaDeCabina(Evento evento, RepositorioDePlantillas plantillas, string carpeta)
    {
        evento.Captura.Foto.SegundosAntesPrimeraFoto = 2;
        evento.Captura.Foto.SegundosAntesOtrasFotos = 2;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Compartir.QrLocal = false;

        // El filtro va a fondo para que una captura lo delate: siepia marrón si
        // la vista en vivo lo aplica, una foto en color si no.
        evento.Efectos.Filtros.Habilitado = true;
        evento.Efectos.Filtros.FiltroPorDefecto = "Sepia";
        evento.Efectos.Filtros.Intensidad = 100;
        evento.Efectos.Filtros.AplicarEnVistaEnVivo = true;

        string fondo = Path.Combine(carpeta, "fondo_prueba.png");
        using (var bmp = new SkiaSharp.SKBitmap(1200, 800, false))
        {
            bmp.Erase(new SkiaSharp.SKColor(30, 60, 200));
            using var img = SkiaSharp.SKImage.FromBitmap(bmp);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(fondo, data.ToArray());
        }
        evento.Efectos.PantallaVerde.Habilitado = true;
        evento.Efectos.PantallaVerde.Fondos = [fondo];
        evento.PlantillaActiva = plantillas.Listar()[0].Id;
    }

    private static async Task PruebaDeCabinaAsync(VentanaCabina ventana, ServicioDeCamara camara,
        Evento evento, string rutaDeSalida)
    {
        string carpetaDeSalida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
        var fallos = new List<string>();
        var reloj = Stopwatch.StartNew();
        int fotogramas = 0;
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");

        camara.FotogramaRecibido += _ => fotogramas++;
        Log("Esperando la cámara (60 s como mucho)...");
        if (!await EsperarCamaraAsync(60))
        {
            Log("RESULTADO E2E: sin cámara.");
            GuardarCaptura("e2e-sin-camara.png");
            Application.Current.Shutdown(2);
            return;
        }
        Log("Cámara: " + camara.UltimoEstado.Nombre);
        double fps = await MedirFpsAsync();
        Log($"Vista en vivo del inicio: {fps:0.0} fps");
        if (fps < 8)
            fallos.Add($"vista en vivo del inicio a {fps:0.0} fps");
        GuardarCaptura("e2e-1-inicio.png");
        await HacerSesionAsync("sesion1");

        ventana.VolverAlInicioDeMuestra();
        await Task.Delay(2000);
        int tumbados = 0;
        foreach (Process proceso in Process.GetProcessesByName("TorvoTec.CameraHost"))
        {
            try
            {
                proceso.Kill();
                tumbados++;
            }
            catch (Exception)
            {
            }
        }
        Log($"Proceso de cámara tumbado ({tumbados}). Esperando a que vuelva...");
        var vuelta = Stopwatch.StartNew();
        await Task.Delay(1500);
        if (!await EsperarCamaraAsync(60))
        {
            fallos.Add("la cámara no volvió sola en 60 s tras tumbar su proceso");
            Log("NO VUELVE tras tumbar el proceso");
        }
        else
        {
            Log($"Vuelve en {vuelta.Elapsed.TotalSeconds:0.0} s");
            double fpsTrasVolver = await MedirFpsAsync();
            Log($"Vista en vivo del inicio tras volver: {fpsTrasVolver:0.0} fps");
            if (fpsTrasVolver < 8)
                fallos.Add($"vista en vivo tras volver a {fpsTrasVolver:0.0} fps");
            GuardarCaptura("e2e-2-tras-reconexion.png");
            await HacerSesionAsync("sesion2");
        }

        int conCroma = File.ReadLines(Path.Combine(RutasDeDatos.Registros, "registro.log"))
            .Count(l => l.Contains("Pantalla verde aplicada") && l.StartsWith(DateTime.Now.ToString("yyyy-MM-dd")));
        Log($"Croma aplicado hoy a {conCroma} foto(s) según el registro.");
        Log(fallos.Count == 0 ? "RESULTADO E2E: todo bien." : "RESULTADO E2E: FALLOS: " + string.Join(" | ", fallos));
        Application.Current.Shutdown(fallos.Count != 0 ? 1 : 0);
    }

    private static int ContarFicheros(Evento evento, string subcarpeta)
    {
        string carpeta = Path.Combine(evento.CarpetaDeDatos, subcarpeta);
        if (!Directory.Exists(carpeta))
            return 0;
        return Directory.EnumerateFiles(carpeta, "*.jpg", SearchOption.AllDirectories).Count();
    }

    private static string? UltimoFichero(Evento evento, string subcarpeta)
    {
        string carpeta = Path.Combine(evento.CarpetaDeDatos, subcarpeta);
        if (!Directory.Exists(carpeta))
            return null;
        return new DirectoryInfo(carpeta).EnumerateFiles("*.jpg", SearchOption.AllDirectories)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    private static async Task PruebaDeCuentaAsync(VentanaCabina ventana, Evento evento,
        RepositorioDeEventos repositorio, RepositorioDePlantillas plantillas, string rutaDeSalida)
    {
        string salida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
        var reloj = Stopwatch.StartNew();
        var fallos = new List<string>();
        int bien = 0;
        string? correo = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CORREO");
        string? clave = Environment.GetEnvironmentVariable("TORVOTEC_PRUEBA_CLAVE");
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");

        RepositorioDeEventos.ExigeCuenta = true;
        await Paso("Sin sesión: el acceso tapa todo y lo de debajo no responde", ComprobarSinSesionAsync);
        await Paso("Contraseña equivocada: no entra y el acceso sigue", ComprobarClaveEquivocadaAsync);
        await Paso("Entrar con la cuenta real", EntrarConLaCuentaRealAsync);
        await Paso("Eventos: crear, renombrar, duplicar y borrar, con la lista al día", ComprobarEventosAsync);
        await Paso("Plantillas: crear, editar, duplicar y borrar", ComprobarPlantillasAsync);
        await Paso("Plantillas: el diseñador abre la del evento", ComprobarDisenadorDePlantillaAsync);
        await Paso("Otra cuenta: no ve eventos ni plantillas de ésta, y ésta no ve las suyas", ComprobarOtraCuentaAsync);
        await Paso("Cuenta y plan: con Pro sólo su tarjeta; sin Pro, las dos", ComprobarCuentaYPlanAsync);

        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = true;
        evento.Captura.Foto.TambienCrearGif = true;
        evento.Efectos.Filtros.Habilitado = evento.Efectos.PantallaVerde.Habilitado = true;
        evento.Compartir.QrLocal = true;
        repositorio.Guardar(evento);
        ventana.CargarEvento(evento, plantillas.DeArranque(evento.PlantillaActiva), false);
        await Task.Delay(800);

        string fichero = Path.Combine(evento.CarpetaDeDatos, "evento.json");
        foreach (string pagina in new[] { "captura", "efectos", "verde", "ia", "compartir", "final" })
        {
            ventana.MostrarConfiguracion(pagina);
            await Task.Delay(1500);
            GuardarCaptura("06-" + pagina);
            List<Control> controles = Descendientes<Control>(ventana.Configuracion)
                .Where(c => c is ToggleButton and not RadioButton || c is ComboBox || c is Slider)
                .Where(c => c.IsVisible && c.IsEnabled)
                .Where(c => c.Name != "Boton")
                .Where(c => c.TemplatedParent is not ComboBox)
                .Where(c => c.Name != "ListaDeRedes")
                .Take(120)
                .ToList();
            var noGuardan = new List<string>();
            int probados = 0;
            foreach (Control control in controles)
            {
                if (!control.IsVisible || !control.IsEnabled)
                    continue;
                string antes = LeerEventoGuardado();
                Action? deshacer = Cambiar(control);
                if (deshacer == null)
                    continue;
                await EsperarQueResponda(control);
                probados++;
                if (LeerEventoGuardado() == antes)
                {
                    noGuardan.Add(Nombre(control));
                    GuardarCaptura($"06-{pagina}-no-guarda-{noGuardan.Count}");
                }
                deshacer();
                await EsperarQueResponda(control);
                await Task.Delay(250);
                LeerEventoGuardado();
            }
            await Paso($"Configuración «{pagina}»: {probados} controles cambiados se guardan", async () =>
            {
                await Task.CompletedTask;
                return noGuardan.Count == 0 ? null : "no cambian evento.json: " + string.Join(", ", noGuardan);
            });
        }

        ventana.CerrarMenu();
        ventana.VolverAlInicioDeMuestra();
        await Task.Delay(800);
        await Paso("Salir: cierra el evento, tapa y no deja nada a la vista ni al teclado", ComprobarSalirAsync);
        await Paso("Volver a entrar: vuelven sus eventos", ComprobarVolverAEntrarAsync);
        Log($"RESULTADO CUENTA: {bien} bien, {fallos.Count} fallo(s).");
        foreach (string fallo in fallos)
            Log("  - " + fallo);
        await Cuenta.CerrarSesionAsync();
        Application.Current.Shutdown(fallos.Count != 0 ? 1 : 0);
    }

    private static async Task EsperarQueResponda(Control control)
    {
        await Task.Delay(400);
        for (int i = 0; i < 40 && !control.IsEnabled; i++)
            await Task.Delay(250);
    }

    private static Action? Cambiar(Control control)
    {
        switch (control)
        {
            case ToggleButton interruptor:
            {
                MethodInfo clic = typeof(ButtonBase).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
                clic.Invoke(interruptor, null);
                return () => clic.Invoke(interruptor, null);
            }
            case ComboBox lista when lista.Items.Count > 1:
            {
                int indice = lista.SelectedIndex;
                lista.SelectedIndex = indice <= 0 ? 1 : 0;
                return () => lista.SelectedIndex = indice;
            }
            case Slider deslizador when deslizador.Maximum > deslizador.Minimum:
            {
                double valor = deslizador.Value;
                deslizador.Value = valor < deslizador.Maximum
                    ? Math.Min(deslizador.Maximum, valor + Math.Max(1, (deslizador.Maximum - deslizador.Minimum) / 4))
                    : deslizador.Minimum;
                return () => deslizador.Value = valor;
            }
            default:
                return null;
        }
    }

    private static string Nombre(Control control)
    {
        if (!string.IsNullOrEmpty(control.Name))
            return control.Name;
        if (control is ContentControl { Content: string texto })
            return texto;
        if (control.ToolTip is string ayuda)
            return ayuda;
        for (DependencyObject? padre = VisualTreeHelper.GetParent(control); padre != null; padre = VisualTreeHelper.GetParent(padre))
        {
            if (padre is FrameworkElement { Name.Length: > 0 } elemento)
                return control.GetType().Name + " en " + elemento.Name;
            TextBlock? rotulo = Descendientes<TextBlock>(padre).FirstOrDefault(t => t.Text.Length > 2);
            if (rotulo != null)
                return control.GetType().Name + " «" + rotulo.Text + "»";
        }
        return control.GetType().Name;
    }

    private static IEnumerable<T> Descendientes<T>(DependencyObject raiz) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            DependencyObject hijo = VisualTreeHelper.GetChild(raiz, i);
            if (hijo is T encontrado)
                yield return encontrado;
            foreach (T nieto in Descendientes<T>(hijo))
                yield return nieto;
        }
    }

    private static void PrepareExperiencesTest(Evento evento)
    {
        evento.Captura.Foto.Habilitado = true;
        evento.Captura.AiPhoto = new AiPhotoMode();
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
        evento.Captura.Sticker.Habilitado = evento.Captura.Caricatura.Habilitado = false;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Captura.Sonidos.CuentaAtras = true;
        evento.Efectos.AiEffect = new AiEffect();
        evento.Captura.Foto.SegundosAntesPrimeraFoto = evento.Captura.Foto.SegundosAntesOtrasFotos = 1;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Compartir.QrLocal = false;
    }

    private static async Task ExperiencesTestAsync(VentanaCabina window,
        Evento evento, RepositorioDeEventos repository, string outputPath)
    {
        string output = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        var clock = Stopwatch.StartNew();
        var failures = new List<string>();
        void Log(string s) => Console.WriteLine($"[{clock.Elapsed.TotalSeconds,6:0.0}] {s}");

        Log($"      backend: {Environment.GetEnvironmentVariable("TORVOTEC_BACKEND_BASE_URL") ?? "el de esta compilación (Debug o beta: dev.servicio.example; estable: api.servicio.example)"}");
        await Paso("Iniciar sesión con la cuenta real", IniciarSesionConLaCuentaRealAsync);
        await Paso("Experiencias abre con sólo Foto: un icono sin «×» y el resto en «Añadir»", AbrirConSoloFotoAsync);
        await Paso("Sin Pro, GIF, boomerang y vídeo salen bloqueados en «Añadir» (con Pro, se pueden añadir)", ComprobarBloqueoSinProAsync);
        await Paso("Añadir Foto IA desde «Añadir»: sale en la vista previa, abre su pestaña y se guarda", AñadirFotoIaAsync);
        await Paso("La pestaña Foto IA trae «Efectos IA» con el catálogo real (cuenta)", ComprobarEfectosIaAsync);
        await Paso("Elegir un estilo tocando su tarjeta del catálogo: queda elegido y se guarda", ElegirEstiloDelCatalogoAsync);
        await Paso("Las pestañas enseñan sólo los ajustes de la elegida y no rehacen «Efectos IA»", ComprobarPestañasAsync);
        await Paso("La pestaña Foto IA enseña su plantilla (la de Foto) y «El invitado elige la plantilla» con el aviso del papel", ComprobarPlantillaDeFotoIaAsync);
        evento.Captura.AiPhoto.GuestTemplates = new GuestTemplatePick();
        window.Configuracion.Guardar();
        await Paso("Tocar un icono de la vista previa abre sus ajustes", TocarIconoDeLaVistaPreviaAsync);
        await Paso("Cambiar de tema no rehace la página y los estilos de Caricatura siguen al tema", CambiarDeTemaAsync);
        await Paso("Cada ajuste sale sólo con la experiencia que lo usa: el logo con Stickers o Caricatura, el flash de pantalla en Foto", ComprobarAjustesPorExperienciaAsync);
        await Paso("Una sesión real de Foto sale sin IA y no cobra nada", SesionDeFotoAsync);
        await Paso("Una sesión real de Foto IA pasa todas sus fotos por la IA y cobra una moneda o una prueba por foto", SesionDeFotoIaAsync);
        await Paso("Con «El invitado elige la plantilla», Foto ofrece la suya y las marcadas, y la elegida vale sólo para esa sesión", InvitadoEligePlantillaAsync);
        await Paso("Con «El invitado elige», Foto IA enseña los estilos antes de la foto y «Volver» no hace sesión ni cobra", InvitadoEligeEstiloAsync);
        await Paso("Volver a Experiencias tras las sesiones: la página sigue igual", VolverAExperienciasAsync);
        await Paso("Quitar con la «×»: sale de la vista previa, vuelve a «Añadir» y se guarda", QuitarConLaXAsync);
        await Paso("La última experiencia no se puede apagar", ComprobarUltimaExperienciaAsync);
        await Paso("«Ajustes comunes»: el sonido de la cuenta atrás se guarda", ComprobarAjustesComunesAsync);
        await Paso("La clave antigua «ia» abre Experiencias en la pestaña Foto IA", ComprobarClaveAntiguaIaAsync);
        await Paso("La pantalla de inicio del invitado ofrece Foto IA (y ya no Foto)", ComprobarInicioDelInvitadoAsync);
        await Paso("Un evento guardado con el interruptor antiguo de «Efectos IA» abre con Foto y Foto IA", ComprobarInterruptorAntiguoAsync);
        Log(failures.Count == 0 ? "RESULTADO EXPERIENCIAS: todo bien." : "RESULTADO EXPERIENCIAS: FALLOS: " + string.Join(" | ", failures));
        Application.Current.Shutdown(failures.Count != 0 ? 1 : 0);
    }

    private static async Task PruebaDeFallosAsync(VentanaCabina ventana, IFuenteDeCamara camara,
        Evento evento, RepositorioDeEventos repositorio, string rutaDeSalida)
    {
        string salida = Path.GetDirectoryName(Path.GetFullPath(rutaDeSalida))!;
        var reloj = Stopwatch.StartNew();
        var fallos = new List<string>();
        int bien = 0;
        var avisos = new List<string>();
        void Log(string s) => Console.WriteLine($"[{reloj.Elapsed.TotalSeconds,6:0.0}] {s}");

        AvisoSolicitado += AnotarAviso;
        RegistroEnDisco.LineaAnotada += AnotarLineaDelRegistro;
        if (!await EsperarHasta(CamaraLista, 60))
        {
            Log("RESULTADO: sin cámara.");
            Application.Current.Shutdown(2);
            return;
        }

        evento.Captura.Foto.SegundosAntesPrimeraFoto = 3;
        evento.Captura.Foto.SegundosAntesOtrasFotos = 2;
        evento.Captura.Foto.SegundosRevision = 1;
        evento.Captura.Foto.TambienCrearGif = false;
        evento.Impresion.ImprimirAutomaticamente = false;
        evento.Efectos.PantallaVerde.Habilitado = false;
        evento.Efectos.Filtros.Habilitado = false;
        GuardarEvento();
        await Paso("Sin sesión: GIF, boomerang y vídeo configurados no se ofrecen al invitado (con cuenta gratis sí, con marca)", SinSesionNoSeOfrecenAsync);
        await Paso("Sin sesión: pedir un GIF no graba nada", SinSesionNoGrabaGifAsync);

        EsProDeMuestra = null;
        evento.Captura.Gif.Habilitado = evento.Captura.Boomerang.Habilitado = evento.Captura.Video.Habilitado = false;
        GuardarEvento();
        ventana.CargarEvento(evento, new RepositorioDePlantillas(CarpetaDeDatosEnUso).DeArranque(evento.PlantillaActiva), false);
        await Task.Delay(2000);
        await Paso("Croma con un fondo que ya no existe en el disco: la foto sale", CromaSinFondoAsync);
        await Paso("Filtro retirado o desconocido: la foto sale", FiltroDesconocidoAsync);
        await Paso("La cámara muere en la cuenta atrás: la sesión no se cuelga y la cámara vuelve", CamaraMuereEnCuentaAtrasAsync);
        await Paso("Tras la caída en la sesión, la siguiente sale bien", SesionTrasLaCaidaAsync);
        await Paso("Puerto 8320 ocupado por otro programa: se avisa y la cabina sigue", PuertoOcupadoAsync);
        Log($"RESULTADO FALLOS: {bien} bien, {fallos.Count} fallo(s).");
        foreach (string fallo in fallos)
            Log("  - " + fallo);
        Application.Current.Shutdown(fallos.Count != 0 ? 1 : 0);
    }
}
