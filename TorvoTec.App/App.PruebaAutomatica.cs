/*
 * Runs one automated walkthrough of the app, chosen by matching the key in cual against fixed
 * strings and prefixes in the order written. The first group of keys each call one dedicated
 * routine and return at once. The later blocks are separate ifs, so one key can pass through
 * several of them; for example "cabina:sticker" first goes through the sign-in and camera wait,
 * then its own session. Paths that reach the end hand alTerminar to destino's dispatcher, while
 * the early returns skip it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TorvoTec.App.Vistas;
using TorvoTec.Camera;
using TorvoTec.Core.Modelo;
using TorvoTec.Storage;

namespace TorvoTec.App;

public partial class App : System.Windows.Application
{
    // Prueba automática: elige el recorrido según la clave y, al final, cede al cierre.
    async Task EjecutarPruebaAutomaticaAsync(string cual, IFuenteDeCamara? fuente, Cabina.VentanaCabina ventana,
        RepositorioDeEventos repositorio, RepositorioDePlantillas plantillas, string rutaDeSalida,
        DispatcherObject destino, Action alTerminar)
    {
        // Keys that need a camera are only taken when fuente is not null; otherwise the key falls
        // through the remaining checks and ends at alTerminar.
        if (cual == "cabina:global" && fuente != null)
        {
            await PruebaGlobalDeLaCabinaAsync(ventana, fuente, _eventoDeDiagnostico, repositorio, rutaDeSalida);
            return;
        }
        if (cual == "cabina:fallos" && fuente != null)
        {
            await PruebaDeFallosAsync(ventana, fuente, _eventoDeDiagnostico, repositorio, rutaDeSalida);
            return;
        }
        if ((cual == "cabina:impresion" || cual == "cabina:impresion-marca" || cual == "cabina:impresion-chino") && fuente != null)
        {
            // Maps the key to a variant: "cabina:impresion-marca" gives "marca",
            // "cabina:impresion-chino" gives "chino", plain "cabina:impresion" gives an empty
            // variant.
            var variante = cual == "cabina:impresion-marca" ? "marca" : cual == "cabina:impresion-chino" ? "chino" : "";
            await PruebaDeImpresionAsync(ventana, fuente, _eventoDeDiagnostico, repositorio, rutaDeSalida, variante);
            return;
        }
        // Requires the concrete ServicioDeCamara type; any other source falls through to the later
        // checks.
        if (cual == "cabina:video-tiempo" && fuente is ServicioDeCamara)
        {
            await PruebaDeVideoAsync(ventana, _eventoDeDiagnostico, repositorio, rutaDeSalida);
            return;
        }
        if (cual == "ajustes:impresion:hoja-corte")
        {
            await PruebaDeHojaDeCorteAsync(ventana, rutaDeSalida);
            return;
        }
        if (cual == "ia:e2e")
        {
            await AiEffectTestAsync(ventana, _eventoDeDiagnostico, rutaDeSalida);
            return;
        }
        if (cual == "experiencias:e2e")
        {
            await ExperiencesTestAsync(ventana, _eventoDeDiagnostico, repositorio, rutaDeSalida);
            return;
        }
        if (cual == "cuenta:e2e")
        {
            await PruebaDeCuentaAsync(ventana, _eventoDeDiagnostico, repositorio, plantillas, rutaDeSalida);
            return;
        }
        if (cual == "cabina:e2e" && fuente is ServicioDeCamara servicio)
        {
            await PruebaDeCabinaAsync(ventana, servicio, _eventoDeDiagnostico, rutaDeSalida);
            return;
        }

        // Las sesiones con caricatura, IA o stickers necesitan la cuenta y la cámara lista.
        if (cual.StartsWith("cabina:caricatura", StringComparison.Ordinal) || cual.StartsWith("cabina:ia:", StringComparison.Ordinal) || cual == "cabina:sticker")
        {
            // A non-null result is printed and the method returns here, so no session runs and
            // alTerminar is not queued.
            var sesion = await SignInForTestAsync(ventana);
            if (sesion != null)
            {
                Console.WriteLine("SESION RESULTADO: " + sesion);
                return;
            }
            if (fuente is ServicioDeCamara camara)
            {
                // Polls every 250 ms for up to 240 rounds, about 60 s, and also keeps waiting
                // while UltimoEstado is null; the session goes ahead whether or not the camera
                // connected.
                for (int intento = 0; intento < 240 && camara.UltimoEstado is not { Conectada: true }; intento++)
                    await Task.Delay(250);
                Console.WriteLine("Cámara: " + (camara.UltimoEstado?.Nombre ?? "ninguna"));
            }
        }

        if (cual == "cabina:caricatura" || cual == "cabina:caricatura:nombre")
        {
            var reloj = Stopwatch.StartNew();
            if (cual.EndsWith(":nombre", StringComparison.Ordinal))
                _ = RellenarElNombreDeMuestraAsync(ventana, rutaDeSalida);
            await SesionConSecuenciaAsync(ventana, ModoCaptura.Caricatura, rutaDeSalida, 7d);
            Console.WriteLine($"Sesión de caricatura terminada en {reloj.Elapsed.TotalSeconds:0.0} s.");
            await Task.Delay(TimeSpan.FromSeconds(1.6));
            // ChangeExtension with null strips the extension, so "salida/prueba.png" becomes
            // "salida/prueba-dibujando.png"; the snapshot is taken 1.6 s after the session ends.
            Guardar(ventana, Path.ChangeExtension(rutaDeSalida, null) + "-dibujando.png");
            // Together with the next delay this holds the window for another 19 s before
            // finishing.
            await Task.Delay(TimeSpan.FromSeconds(4));
            await Task.Delay(TimeSpan.FromSeconds(15));
        }

        if (cual == "cabina:ia:fondo" || cual == "cabina:ia:efecto")
        {
            await SesionConSecuenciaAsync(ventana, ModoCaptura.AiPhoto, rutaDeSalida, 3d);
            Console.WriteLine("Sesión con efecto IA terminada.");
        }

        if (cual == "cabina:ia:elige")
        {
            var reloj = Stopwatch.StartNew();
            // Style picking is not awaited so it can act while the session runs.
            _ = PickSampleAiStyleAsync(ventana, rutaDeSalida);
            await SesionConSecuenciaAsync(ventana, ModoCaptura.AiPhoto, rutaDeSalida, 3d);
            Console.WriteLine($"Sesión con efecto IA terminada en {reloj.Elapsed.TotalSeconds:0.0} s.");
        }

        if (cual == "cabina:sticker")
        {
            var reloj = Stopwatch.StartNew();
            await SesionConSecuenciaAsync(ventana, ModoCaptura.Sticker, rutaDeSalida, 3d);
            Console.WriteLine($"Sesión de stickers terminada en {reloj.Elapsed.TotalSeconds:0.0} s.");
            await Task.Delay(TimeSpan.FromSeconds(15));
        }

        if (cual == "cabina:sesion" || cual == "cabina:galeria")
        {
            var reloj = Stopwatch.StartNew();
            await ventana.EjecutarSesionDeMuestraAsync();
            Console.WriteLine($"Sesión de muestra terminada en {reloj.Elapsed.TotalSeconds:0.0} s.");
            // The gallery is shown only after the sample session has completed.
            if (cual == "cabina:galeria")
                ventana.MostrarGaleriaDeMuestra();
        }

        if (cual.StartsWith("pagina:captura:stickers", StringComparison.Ordinal))
        {
            // Si la cuenta se recupera recién ahora, la página recalcula lo que pide la IA.
            var recuperada = !Cuenta.EstaIniciada;
            if (recuperada)
                recuperada = (await Cuenta.RestaurarSesionAsync(default)).Exito;
            if (recuperada)
            {
                foreach (var pagina in Descendientes<PaginaCaptura>(ventana))
                    pagina.RefreshAiRequirements();
            }
            await Task.Delay(TimeSpan.FromSeconds(12));
            // Only these suffixes scroll; any other "pagina:captura:stickers" key just waits the
            // 12 s.
            if (cual.EndsWith(":abajo", StringComparison.Ordinal) || cual.EndsWith(":logo", StringComparison.Ordinal) || cual.EndsWith(":medio", StringComparison.Ordinal) || cual.EndsWith(":estilos", StringComparison.Ordinal))
            {
                // Picks the visible ScrollViewer with the most scrollable height; if none is found
                // the null-conditional call below does nothing.
                var desplazable = Descendientes<ScrollViewer>(ventana)
                    .Where(v => v.IsVisible)
                    .OrderByDescending(v => v.ScrollableHeight)
                    .FirstOrDefault();
                // With ScrollableHeight 1000, ":medio" scrolls to 550, ":estilos" to 800, ":abajo"
                // and ":logo" to 1000.
                double fraccion = cual.EndsWith(":medio", StringComparison.Ordinal) ? 0.55
                    : cual.EndsWith(":estilos", StringComparison.Ordinal) ? 0.8 : 1d;
                desplazable?.ScrollToVerticalOffset(desplazable.ScrollableHeight * fraccion);
                await Task.Delay(800);
            }
        }

        if (cual == "pagina:compartir:activo")
        {
            await Task.Delay(5000);
            // A null RedLocal or a null link both lead to the "sin enlace" branch.
            var enlace = ventana.RedLocal?.EnlaceDelMando(_idDeDiagnostico);
            if (enlace != null)
            {
                var uri = new Uri(enlace);
                // Takes the text after the first '=' in the fragment: "#k=abc" becomes "k=abc",
                // splits into "k" and "abc", and "abc" is the key; a fragment without '=' is used
                // whole.
                var partes = uri.Fragment.TrimStart('#').Split('=', 2, StringSplitOptions.None);
                var clave = partes[partes.Length - 1];
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.Add("X-Clave-Cabina", clave);
                    var respuesta = await http.GetAsync(uri.GetLeftPart(UriPartial.Authority) + "/r/" + _idDeDiagnostico + "/estado");
                    var codigo = (int)respuesta.StatusCode;
                    var cuerpo = await respuesta.Content.ReadAsStringAsync();
                    Console.WriteLine($"MANDO {codigo}: {cuerpo}");
                    Console.WriteLine("ENLACE " + enlace);
                }
            }
            else
            {
                Console.WriteLine("MANDO: sin enlace");
            }
        }

        if (cual == "pagina:compartir:prueba")
        {
            await Task.Delay(2500);
            var compartir = BuscarEnElArbol<PaginaCompartir>(ventana);
            // Raises the routed Click event directly on the button; nothing happens if the page is
            // not in the tree.
            compartir?.BotonProbarMovil.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(5000);
        }

        // These keys only wait 1.5 s before finishing; keys matching nothing reach alTerminar at
        // once.
        if (cual == "cabina:video" || cual == "editor:color" || cual == "editor:marco" || cual == "editor:biblioteca" || cual.StartsWith("guia", StringComparison.Ordinal))
            await Task.Delay(1500);

        // ApplicationIdle priority queues alTerminar behind pending dispatcher work of higher
        // priority, and the await lasts until it has run.
        await destino.Dispatcher.InvokeAsync(alTerminar, DispatcherPriority.ApplicationIdle);
    }
}
