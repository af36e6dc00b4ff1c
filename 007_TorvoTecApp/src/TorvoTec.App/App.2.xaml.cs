using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using TorvoTec.App.Idiomas;
using TorvoTec.App.Vistas;
using TorvoTec.Storage;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App;

public partial class App : System.Windows.Application
{
    private sealed partial class RecorridoDeMuestra
    {
        internal async Task<string?> EjecutarSesion(ModoCaptura modo, string nombre)
        {
            window.Configuracion.Guardar();
            window.CerrarMenu();
            window.VolverAlInicioDeMuestra();
            await Task.Delay(2000);
            Task sesion = window.EjecutarSesionDeMuestraAsync(modo);
            if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(180))) != sesion)
            {
                Pantallazo(nombre + "-atascada");
                return "la sesión no terminó en 180 s";
            }
            await Task.Delay(2500);
            Pantallazo(nombre);
            return null;
        }

        internal async Task<string?> SesionDeFoto()
        {
            if (await LeerSaldo() is not { } antes) return "no se pudo leer el saldo";

            int conIaAntes     = FotosConIa().Length;
            int originalesAntes = ContarOriginales();
            string? tiraAntes  = UltimoFichero(evento, "Prints");

            if (await EjecutarSesion(ModoCaptura.Foto, "8-sesion-foto") is { } fallo) return fallo;

            int hechas = ContarOriginales() - originalesAntes;
            string? tiraDespues = UltimoFichero(evento, "Prints");

            await Task.Delay(1500);
            var saldoFinal = await LeerSaldo();
            Anotar($"      fotos {hechas}; con IA {FotosConIa().Length - conIaAntes}; saldo {antes.Item1} -> {saldoFinal?.Item1}; pruebas gratis {antes.Item2} -> {saldoFinal?.Item2}");
            if (hechas == 0) return "no se hizo ninguna foto";
            if (tiraDespues == null || tiraDespues == tiraAntes) return "no se compuso la tira";
            if (FotosConIa().Length != conIaAntes) return "una foto de la sesión de Foto pasó por la IA";
            return saldoFinal == antes ? null : $"cambió el saldo: {antes} -> {saldoFinal}";
        }

        internal async Task<string?> SesionDeFotoIa()
        {
            if (!File.Exists(Environment.GetEnvironmentVariable("TORVOTEC_FOTO_SIMULADA") ?? ""))
                return "falta TORVOTEC_FOTO_SIMULADA con una foto en la que salga una persona (el servidor rechaza las fotos sin gente)";

            if (await LeerSaldo() is not { } antes) return "no se pudo leer el saldo";

            int conIaAntes      = FotosConIa().Length;
            int originalesAntes = ContarOriginales();
            evento.Captura.AiPhoto.TemplateId = Portrait.Id;
            if (!evento.Plantillas.Contains(Portrait.Id)) evento.Plantillas.Add(Portrait.Id);
            if (await EjecutarSesion(ModoCaptura.AiPhoto, "9-sesion-foto-ia") is { } fallo) return fallo;

            int hechas = ContarOriginales() - originalesAntes;
            if (hechas != 1) return $"hizo {hechas} fotos y su plantilla propia tiene 1 hueco";
            if (UltimaSesion()?.IdPlantilla != Portrait.Id)
                return "la sesión no se compuso con la plantilla propia de Foto IA";

            int conIa = FotosConIa().Length - conIaAntes;
            await Task.Delay(1500);
            if (await LeerSaldo() is not { } despues) return "no se pudo leer el saldo después";

            int monedas       = antes.Item1 - despues.Item1;
            int pruebasGratis = antes.Item2 - despues.Item2;
            Anotar($"      fotos {hechas}; con IA {conIa}; saldo {antes.Item1} -> {despues.Item1}; pruebas gratis {antes.Item2} -> {despues.Item2}");

            var nuevas = FotosConIa().OrderByDescending(File.GetLastWriteTimeUtc).Take(Math.Max(0, conIa)).ToList();
            foreach (string foto in nuevas)
                File.Copy(foto, Path.Combine(output, "exp-9-" + Path.GetFileName(foto)), true);
            string? tira = UltimoFichero(evento, "Prints");
            if (tira != null)
                File.Copy(tira, Path.Combine(output, "exp-9-tira" + Path.GetExtension(tira)), true);

            if (conIa != hechas) return $"{conIa} de {hechas} fotos pasaron por la IA";
            if (nuevas.Any(foto => SKBitmap.Decode(foto) is null)) return "una foto con IA no se puede abrir";
            if (monedas + pruebasGratis != hechas)
                return $"cobró {monedas} monedas y {pruebasGratis} pruebas gratis por {hechas} fotos";

            string pastilla = window.BalanceText.Text;
            return pastilla == despues.Item1.ToString(CultureInfo.CurrentCulture)
                ? null : $"la pastilla dice {pastilla} y el servidor {despues.Item1}";
        }

        internal async Task<string?> InvitadoEligePlantilla()
        {
            GuestTemplatePick eleccion = evento.Captura.Foto.GuestTemplates;
            eleccion.Enabled = true;
            eleccion.TemplateIds = new List<string> { Portrait.Id };
            try
            {
                int originalesAntes = ContarOriginales();
                string propia = evento.PlantillaActiva;
                window.Configuracion.Guardar();
                window.CerrarMenu();
                window.VolverAlInicioDeMuestra();
                await Task.Delay(2000);
                Task sesion = window.EjecutarSesionDeMuestraAsync(ModoCaptura.Foto);
                for (int i = 0; i < 100 && !window.AsksForTemplate; i++)
                    await Task.Delay(100);
                if (!window.AsksForTemplate) return "no salió la pantalla de plantillas";

                await Task.Delay(800);
                Pantallazo("9c-elige-plantilla");
                IReadOnlyList<string> nombres = window.GuestTemplateNamesForTest;
                if (nombres.Count != 2 || nombres[1] != Portrait.Nombre)
                    return "ofrece " + string.Join(", ", nombres);

                window.PickTemplateForTest(Portrait);
                if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(180))) != sesion)
                    return "la sesión no terminó en 180 s";
                await Task.Delay(2500);

                int hechas = ContarOriginales() - originalesAntes;
                if (hechas != 1) return $"hizo {hechas} fotos y la plantilla elegida tiene 1 hueco";
                if (UltimaSesion()?.IdPlantilla != Portrait.Id) return "la sesión no se guardó con la plantilla elegida";
                return evento.PlantillaActiva == propia && EventoGuardado()?.PlantillaActiva == propia
                    ? null : "la elección del invitado cambió la plantilla del evento";
            }
            finally
            {
                eleccion.Enabled = false;
                eleccion.TemplateIds = new List<string>();
                window.Configuracion.Guardar();
            }
        }

        internal async Task<string?> InvitadoVuelveDeEstilos()
        {
            AiEffect efecto = evento.Efectos.AiEffect;
            bool eligeAntes = efecto.GuestPicks;
            var estilosAntes = efecto.GuestStyles.ToList();
            efecto.GuestPicks = true;
            efecto.GuestStyles = new List<AiStyleChoice>
            {
                new AiStyleChoice { Ref = "st_watercolor", Name = "Watercolor", PresetIds = new List<string> { "st_watercolor" } },
                new AiStyleChoice { Ref = "pt_pirate", Name = "Pirate", PresetIds = new List<string> { "pt_pirate" } },
            };
            try
            {
                int originalesAntes = ContarOriginales();
                window.Configuracion.Guardar();
                window.CerrarMenu();
                window.VolverAlInicioDeMuestra();
                await Task.Delay(2000);
                Task sesion = window.EjecutarSesionDeMuestraAsync(ModoCaptura.AiPhoto);
                for (int i = 0; i < 100 && !window.AsksForAiStyle; i++)
                    await Task.Delay(100);
                if (!window.AsksForAiStyle) return "no salió la pantalla de estilos";

                Pantallazo("9b-elige-estilo");
                window.PickAiStyleForTest(null);
                if (await Task.WhenAny(sesion, Task.Delay(TimeSpan.FromSeconds(10))) != sesion)
                    return "«Volver» no dejó la cabina en el inicio";
                return ContarOriginales() == originalesAntes ? null : "«Volver» hizo fotos";
            }
            finally
            {
                efecto.GuestPicks = eligeAntes;
                efecto.GuestStyles = estilosAntes;
                window.Configuracion.Guardar();
            }
        }

        internal async Task<string?> AbrirPaginaDeCaptura()
        {
            window.MostrarConfiguracion("captura");
            PaginaCaptura? pagina = await EsperarA<PaginaCaptura>(PaginaDeCaptura, 10);
            await Renderizar();
            if (pagina is null) return "no se abrió la página";
            return ModosDeLaVistaPrevia(pagina).Count == 3
                ? null : $"la vista previa enseña {ModosDeLaVistaPrevia(pagina).Count} iconos";
        }

        internal async Task<string?> DejarSoloFotoIa()
        {
            PaginaCaptura pagina = PaginaDeCaptura();
            Pulsar(ModosDeLaVistaPrevia(pagina).First(m => m.Item1 == Textos.ModeName(ModoCaptura.Caricatura)).Item3);
            Pulsar(ModosDeLaVistaPrevia(pagina).First(m => m.Item1 == Textos.ModeName(ModoCaptura.Foto)).Item3);
            await Renderizar();
            Pantallazo("5-solo-foto-ia");

            var modos = ModosDeLaVistaPrevia(pagina);
            if (modos.Count != 1 || modos[0].Item1 != Textos.ModeName(ModoCaptura.AiPhoto))
                return "la vista previa no se quedó sólo con Foto IA";
            if (modos[0].Item3 is not null) return "la última tiene «×»";
            if (BotonAnadir(pagina, ModoCaptura.Foto) is null) return "Foto no volvió a «Añadir»";

            return EventoGuardado()?.Captura is { Foto.Habilitado: false, Caricatura.Habilitado: false, AiPhoto.Enabled: true }
                ? null : "evento.json no refleja los cambios";
        }

        internal async Task<string?> NoSeApagaLaUltima()
        {
            PaginaCaptura pagina = PaginaDeCaptura();
            pagina.ModoFotoIa.IsChecked = false;
            await Renderizar();
            return pagina.ModoFotoIa.IsChecked == true && ModosDeLaVistaPrevia(pagina).Count == 1
                ? null : "se apagó la última experiencia";
        }

        internal async Task<string?> ApagarSonidoDeCuenta()
        {
            PaginaCaptura pagina = PaginaDeCaptura();
            pagina.InterruptorSonidoCuenta.IsChecked = false;
            Pulsar(pagina.InterruptorSonidoCuenta);
            await Renderizar();
            return EventoGuardado()?.Captura?.Sonidos is { CuentaAtras: false }
                ? null : "el sonido no se guardó apagado";
        }

        internal async Task<string?> AbrirClaveIa()
        {
            window.MostrarConfiguracion("compartir");
            await Renderizar();
            window.MostrarConfiguracion("ia");
            PaginaCaptura? pagina = await EsperarA<PaginaCaptura>(PaginaDeCaptura, 10);
            await Renderizar();
            Pantallazo("6-clave-ia");
            if (pagina is null) return "no se abrió Experiencias";
            return ExperienciaVisible(pagina) == "FotoIa" && pagina.EstilosDeFotoIa.Content is AiEffectPage
                ? null : "se ven " + ExperienciaVisible(pagina);
        }

        internal async Task<string?> InicioSoloConFotoIa()
        {
            window.Configuracion.Guardar();
            window.CerrarMenu();
            await Task.Delay(1500);
            Pantallazo("7-inicio");

            var iconos = evento.Pantallas.Inicio.Capas
                .OfType<CapaIconoDeModo>()
                .Where(i => i.Visible)
                .Select(i => i.Modo)
                .ToList();
            IReadOnlyList<ModoCaptura> ofrecidos = evento.Captura.ModosDisponibles(ModosPro);
            if (!ofrecidos.SequenceEqual(new[] { ModoCaptura.AiPhoto }))
                return "la cabina ofrece " + string.Join(",", ofrecidos);
            return iconos.Count == 0 || iconos.SequenceEqual(new[] { ModoCaptura.AiPhoto })
                ? null : "iconos del inicio: " + string.Join(",", iconos);
        }

        internal async Task<string?> MigrarEventoAntiguo()
        {
            var antiguo = new Evento
            {
                Id = "exp-antiguo-" + Guid.NewGuid().ToString("N").Substring(0, 6),
                Nombre = "Antiguo",
                Cuenta = RepositorioDeEventos.CuentaActual,
            };
            antiguo.Captura.Foto.SegundosAntesPrimeraFoto = 7;
            antiguo.Efectos.AiEffect.Enabled = true;
            repository.Guardar(antiguo);
            await Task.CompletedTask;

            Evento? leido = repository.Listar().FirstOrDefault(e => e.Id == antiguo.Id);
            if (leido is null) return "no se lee el evento antiguo";
            if (!leido.ModosActivos.SequenceEqual(new[] { ModoCaptura.Foto, ModoCaptura.AiPhoto }))
                return "modos: " + string.Join(",", leido.ModosActivos);
            if (leido.Captura.AiPhoto.FirstPhotoSeconds != 7) return "Foto IA no heredó los tiempos de Foto";
            return leido.Efectos.AiEffect.Enabled ? "el interruptor antiguo sigue encendido" : null;
        }
    }
}
