/*
 * Runs an end-to-end check of account sign-in against the live cabin window: each step performs
 * real actions on the account service, event and template repositories and window, then returns
 * null on success or a short reason on failure. The steps share the class's credentials, window,
 * repositories, test event and settings file, and they assume a sequence: sign in first, then the
 * event, template, designer, isolation and plan checks, then sign out and sign back in with the
 * same credentials. AccionDeControl holds one prepared control action, and CapturaDeMuestra holds
 * handlers that drive a sample cabin capture and then save it and exit.
 */
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorvoTec.App.Cabina;
using TorvoTec.App.Idiomas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta;
using TorvoTec.Storage;

namespace TorvoTec.App;

public partial class App : Application
{
    /// <summary>
    /// Pasos de la prueba de cuenta: entrar, eventos, plantillas, diseñador,
    /// aislamiento entre cuentas, planes, salir y volver a entrar. Cada paso
    /// devuelve null si va bien o el motivo del fallo.
    /// </summary>
    private sealed partial class PruebaDeCuenta
    {
        /// <summary>
        /// Signs in without remembering the session, refreshes access, waits, takes a screenshot,
        /// then checks that the access overlay is gone, the event list is enabled, the static
        /// repository account matches the app's account id and at least one event is listed.
        /// </summary>
        internal async Task<string?> EntrarAsync()
        {
            // Without both credentials nothing is attempted, so the result is a failure rather
            // than an exception from the account service.
            if (string.IsNullOrEmpty(correo) || string.IsNullOrEmpty(clave))
            {
                return "faltan las variables de entorno de la cuenta";
            }
            ResultadoDeCuenta<SesionDeCuenta> sesion =
                await App.Cuenta.IniciarSesionAsync(correo, clave, false, CancellationToken.None);
            if (!sesion.Exito)
            {
                return "no entra: " + sesion.Motivo;
            }
            // Access is refreshed with the first argument true before the window is inspected, so
            // the Pro flag logged below and the window state come from this account.
            await App.Cuenta.ObtenerAccesoAsync(true, CancellationToken.None);
            await avisarYEsperar(1500);
            pintar("02-dentro");
            if (ventana.AccesoALaVista)
            {
                return "el acceso sigue tapando";
            }
            if (!ventana.Eventos.IsEnabled)
            {
                return "la lista sigue deshabilitada";
            }
            if (RepositorioDeEventos.CuentaActual != App.IdDeLaCuenta())
            {
                return "el repositorio no tiene la cuenta";
            }
            escribir($"      Pro: {App.Cuenta.AccesoActual.EsPro}; eventos a la vista: {ventana.EventosEnLaLista}");
            return ventana.EventosEnLaLista > 0
                ? null
                : "no se ve el evento de la prueba (sin dueño, debía hacerse suyo)";
        }

        /// <summary>
        /// Creates, renames and duplicates an event, checks ownership and the visible count, then
        /// deletes both and checks that the count is back where it started.
        /// </summary>
        internal async Task<string?> ProbarEventosAsync()
        {
            int antes = ventana.EventosEnLaLista;
            Evento nuevo = repositorio.Crear("Prueba cuenta creado");
            if (nuevo.Cuenta != App.IdDeLaCuenta())
            {
                return "el evento nuevo no es de la cuenta";
            }
            repositorio.Renombrar(nuevo, "Prueba cuenta renombrado");
            Evento copia = repositorio.Duplicar(nuevo, "Prueba cuenta copia");
            ventana.RecargarEventos();
            await Task.Delay(500);
            // Renaming does not add a row, so only the creation and the duplicate count: with 3
            // events before, the list must show 5 here and 3 again after both are deleted.
            if (ventana.EventosEnLaLista != antes + 2)
            {
                return $"lista con {ventana.EventosEnLaLista}, se esperaban {antes + 2}";
            }
            if (copia.Cuenta != App.IdDeLaCuenta())
            {
                return "la copia no es de la cuenta";
            }
            if (!repositorio.Listar().Any(e => e.Nombre == "Prueba cuenta renombrado"))
            {
                return "el renombrado no se ve";
            }
            // The copy is deleted before the event it was made from, so the original is still
            // there while the copy is removed.
            repositorio.Eliminar(copia);
            repositorio.Eliminar(nuevo);
            ventana.RecargarEventos();
            await Task.Delay(500);
            pintar("03-eventos");
            return ventana.EventosEnLaLista == antes
                ? null
                : $"tras borrar quedan {ventana.EventosEnLaLista}, se esperaban {antes}";
        }

        /// <summary>
        /// Covers the template life cycle: an unsaved draft, the first save, an edit reloaded from
        /// its folder, a duplicate, removal from the test event and final deletion, leaving no
        /// template whose name starts with the test prefix.
        /// </summary>
        internal async Task<string?> ProbarPlantillasAsync()
        {
            Plantilla nueva = plantillas.NuevaSinGuardar("Prueba cuenta plantilla", default(TamanoPapel));
            // A template from NuevaSinGuardar must not be listed until Guardar is called.
            if (plantillas.Listar().Any(p => p.Id == nueva.Id))
            {
                return "el borrador ya está en la lista sin guardarse";
            }
            // A photo layer is added so the edit below has a layer width to change from 520 to 500
            // and check after reloading.
            nueva.Capas.Add(new CapaFoto
            {
                Id = Guid.NewGuid().ToString("N"),
                Nombre = "Foto 1",
                Indice = 1,
                X = 40,
                Y = 40,
                Ancho = 520,
                Alto = 380
            });
            plantillas.Guardar(nueva);
            if (nueva.Cuenta != App.IdDeLaCuenta())
            {
                return "la plantilla nueva no es de la cuenta";
            }
            nueva.Nombre = "Prueba cuenta plantilla editada";
            nueva.Capas.OfType<CapaFoto>().First().Ancho = 500;
            plantillas.Guardar(nueva);
            Plantilla? cargada = plantillas.Cargar(plantillas.CarpetaDe(nueva));
            if (cargada is null
                || cargada.Nombre != "Prueba cuenta plantilla editada"
                || cargada.Capas.OfType<CapaFoto>().First().Ancho != 500)
            {
                return "la edición no se guardó";
            }
            Plantilla copia = plantillas.Duplicar(cargada, "Prueba cuenta plantilla copia");
            if (copia.Cuenta != App.IdDeLaCuenta() || plantillas.Listar().All(p => p.Id != copia.Id))
            {
                return "la copia no se ve o no es de la cuenta";
            }
            // The copy is made the event's active template before it is removed, so the check
            // below requires EliminarDelEvento to delete its folder and point the event at a
            // template that still exists.
            evento.Plantillas.Add(copia.Id);
            evento.PlantillaActiva = copia.Id;
            plantillas.EliminarDelEvento(evento, copia);
            repositorio.Guardar(evento);
            if (Directory.Exists(plantillas.CarpetaDe(copia)))
            {
                return "la carpeta de la plantilla borrada sigue";
            }
            if (plantillas.Buscar(evento.PlantillaActiva) is null)
            {
                return "el evento quedó apuntando a una plantilla que no existe";
            }
            plantillas.Eliminar(nueva);
            await Task.CompletedTask;
            return plantillas.Listar().Any(p => p.Nombre.StartsWith("Prueba cuenta"))
                ? "quedan plantillas de la prueba"
                : null;
        }

        /// <summary>
        /// Loads the test event with its startup template, opens the print designer, screenshots it
        /// and goes back to the start; the fixed delays give the window time to draw, and the step
        /// always returns null.
        /// </summary>
        internal async Task<string?> AbrirDisenadorAsync()
        {
            ventana.CargarEvento(evento, plantillas.DeArranque(evento.PlantillaActiva), false);
            await Task.Delay(800);
            ventana.AbrirDisenoDeImpresion(null, false);
            await Task.Delay(1500);
            pintar("04-disenador");
            ventana.VolverAlInicioDeMuestra();
            await Task.Delay(800);
            return null;
        }

        /// <summary>
        /// Switches the repositories' static current account to a made-up one and checks that both
        /// views stay isolated in both directions; the finally block restores the real account on
        /// every return path.
        /// </summary>
        internal async Task<string?> ProbarAislamientoAsync()
        {
            string cuentaAnterior = RepositorioDeEventos.CuentaActual;
            try
            {
                RepositorioDeEventos.CuentaActual = "otra-cuenta-de-prueba";
                if (repositorio.Listar().Count != 0)
                {
                    return "otra cuenta ve eventos de ésta";
                }
                if (plantillas.Listar().Count != 0)
                {
                    return "otra cuenta ve plantillas de ésta";
                }
                Evento ajeno = repositorio.Crear("Evento ajeno");
                Plantilla ajena = plantillas.Crear("Plantilla ajena", default(TamanoPapel));
                // The real account is restored only long enough to check that the items created
                // under the other account are not listed.
                RepositorioDeEventos.CuentaActual = cuentaAnterior;
                string? resultado = repositorio.Listar().Any(e => e.Id == ajeno.Id)
                    ? "ésta ve el evento ajeno"
                    : plantillas.Listar().Any(p => p.Id == ajena.Id)
                        ? "ésta ve la plantilla ajena"
                        : null;
                // The other account is made current again before deleting, so the items are
                // removed under the same account they were created under.
                RepositorioDeEventos.CuentaActual = "otra-cuenta-de-prueba";
                repositorio.Eliminar(ajeno);
                plantillas.Eliminar(ajena);
                await Task.CompletedTask;
                return resultado;
            }
            finally
            {
                RepositorioDeEventos.CuentaActual = cuentaAnterior;
            }
        }

        /// <summary>
        /// Opens the account section of the general settings, waits five seconds, screenshots it
        /// and counts the cards in the grid named ListaDePlanes.
        /// </summary>
        internal async Task<string?> ProbarPlanesAsync()
        {
            ventana.AbrirAjustesGenerales("cuenta");
            await Task.Delay(5000);
            pintar("05-cuenta-y-plan");
            // The grid is searched for while the settings are still open, and settings are closed
            // before the result is checked, so they close on both outcomes.
            Grid? listaDePlanes = App.Descendientes<Grid>(ventana)
                .FirstOrDefault(g => g.Name == "ListaDePlanes");
            ventana.CerrarAjustesGeneralesDeMuestra();
            if (listaDePlanes is null)
            {
                return "no se encuentra la lista de planes";
            }
            // A Pro account expects one plan card and any other account expects two; for example,
            // a free account showing 1 card fails with "1 tarjetas, se esperaban 2".
            int esperadas = App.Cuenta.AccesoActual.EsPro ? 1 : 2;
            return listaDePlanes.Children.Count == esperadas
                ? null
                : $"{listaDePlanes.Children.Count} tarjetas, se esperaban {esperadas}";
        }

        /// <summary>Configuración guardada en JSON, sin la fecha de modificación.</summary>
        internal string ConfiguracionSinFecha()
        {
            // Settings are saved first so the file read next holds the current values.
            ventana.Configuracion.Guardar();
            JsonObject json = JsonNode.Parse(File.ReadAllText(fichero))!.AsObject();
            // Both spellings of the date key are removed, and removing a missing key does nothing,
            // so two snapshots taken at different moments compare equal when only the save time
            // differs.
            json.Remove("FechaDeModificacion");
            json.Remove("fechaDeModificacion");
            return json.ToJsonString();
        }

        /// <summary>
        /// Signs out, then requires the access overlay to be shown, the list and root disabled,
        /// both repositories empty and no events shown.
        /// </summary>
        internal async Task<string?> SalirAsync()
        {
            await App.Cuenta.CerrarSesionAsync(CancellationToken.None);
            await avisarYEsperar(1500);
            pintar("07-tras-salir");
            if (!ventana.AccesoALaVista)
            {
                return "no vuelve al acceso";
            }
            if (ventana.Eventos.IsEnabled || ventana.Raiz.IsEnabled)
            {
                return "lo de debajo sigue habilitado";
            }
            if (repositorio.Listar().Count != 0 || plantillas.Listar().Count != 0)
            {
                return "el repositorio sigue listando";
            }
            return ventana.EventosEnLaLista == 0
                ? null
                : $"quedan {ventana.EventosEnLaLista} eventos a la vista";
        }

        /// <summary>
        /// Uses the same credentials as the first sign-in, but access is not refreshed here;
        /// success requires the overlay to be hidden and events to be listed again.
        /// </summary>
        internal async Task<string?> VolverAEntrarAsync()
        {
            ResultadoDeCuenta<SesionDeCuenta> sesion =
                await App.Cuenta.IniciarSesionAsync(correo, clave, false, CancellationToken.None);
            if (!sesion.Exito)
            {
                return "no entra: " + sesion.Motivo;
            }
            await avisarYEsperar(1500);
            pintar("08-de-vuelta");
            return !ventana.AccesoALaVista && ventana.EventosEnLaLista > 0
                ? null
                : "no se ven sus eventos";
        }
    }

    /// <summary>Acciones sobre controles para pulsar, seleccionar o deslizar.</summary>
    private sealed class AccionDeControl
    {
        /// <summary>
        /// Only the fields for the chosen action need values: clic with boton, combo with indice,
        /// or deslizador with valor.
        /// </summary>
        public MethodInfo clic = null!;
        public ToggleButton boton = null!;
        public ComboBox combo = null!;
        public int indice;
        public Slider deslizador = null!;
        public double valor;

        internal void PulsarBoton()
        {
            // The method is invoked on the button with no arguments, so clic must be a
            // parameterless instance method usable on a ToggleButton.
            clic.Invoke(boton, null);
        }

        internal void Seleccionar()
        {
            combo.SelectedIndex = indice;
        }

        internal void Deslizar()
        {
            deslizador.Value = valor;
        }
    }

    /// <summary>Manejadores de la captura de muestra de la cabina.</summary>
    private sealed partial class CapturaDeMuestra
    {
        /// <summary>
        /// Used only to shut the application down once the capture is saved.
        /// </summary>
        public App app = null!;
        public string rutaDeSalida = null!;
        public VentanaCabina ventana = null!;
        public string cual = null!;
        public IFuenteDeCamara fuente = null!;
        public RepositorioDeEventos repositorio = null!;
        public RepositorioDePlantillas plantillas = null!;
        public Action accion = null!;

        /// <summary>
        /// This handler and the two "again" handlers below all start the same guide on the window.
        /// </summary>
        internal void AlPedirGuia(object? sender, EventArgs e)
        {
            ventana.LanzarGuia();
        }

        /// <summary>
        /// Does nothing unless the window overlay is currently showing the template editor.
        /// </summary>
        internal void AlMostrarMarcoYTexto(object? sender, EventArgs e)
        {
            (ventana.Superposicion.Content as EditorDePlantillas)?.MuestraDeMarcoYTexto();
        }

        internal void AlAbrirBiblioteca(object? sender, EventArgs e)
        {
            (ventana.Superposicion.Content as EditorDePlantillas)?.AbrirBibliotecaDeMuestra();
        }

        /// <summary>
        /// Takes the editor's sample palette and shows it centred in the window's help layer; it
        /// stops silently if the editor is not open or the palette is not a FrameworkElement.
        /// </summary>
        internal void AlMostrarPaleta(object? sender, EventArgs e)
        {
            if (ventana.Superposicion.Content is not EditorDePlantillas editor)
            {
                return;
            }
            if (editor.PaletaDeMuestra() is not FrameworkElement paleta)
            {
                return;
            }
            paleta.HorizontalAlignment = HorizontalAlignment.Center;
            paleta.VerticalAlignment = VerticalAlignment.Center;
            ventana.CapaDeAyuda.Content = paleta;
            ventana.CapaDeAyuda.Visibility = Visibility.Visible;
        }

        internal void AlPedirGuiaDeNuevo(object? sender, EventArgs e)
        {
            ventana.LanzarGuia();
        }

        internal void AlPedirGuiaOtraVez(object? sender, EventArgs e)
        {
            ventana.LanzarGuia();
        }

        /// <summary>
        /// Only shows the remove confirmation with localized texts; the handler neither awaits nor
        /// reads its answer.
        /// </summary>
        internal void AlPreguntarQuitar(object? sender, EventArgs e)
        {
            ventana.ConfirmarAsync(Textos.T("Imp_Dnp_Quitar"), Textos.T("Imp_Dnp_Quitar_Pregunta"),
                null, true, null, false);
        }

        /// <summary>
        /// Larger-than-screen sizing is enabled before the capture width and height are applied to
        /// the window.
        /// </summary>
        internal void AlAjustarTamano(object? sender, EventArgs e)
        {
            App.PermitirMasQueLaPantalla(ventana);
            (double ancho, double alto) = App.TamanoDeCaptura;
            ventana.Width = ancho;
            ventana.Height = alto;
        }

        /// <summary>
        /// Saves the window image to the output path and reports it on the console; shutdown comes
        /// last so the file is written before the application exits.
        /// </summary>
        internal void GuardarYSalir()
        {
            App.Guardar(ventana, rutaDeSalida);
            Console.WriteLine("Captura guardada en: " + rutaDeSalida);
            app.Shutdown();
        }
    }
}
