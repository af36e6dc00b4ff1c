using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Idiomas;

/// <summary>Las cadenas de la interfaz, sacadas del catálogo del idioma elegido.</summary>
public static class Textos
{
    /// <summary>
    /// The base name must match the embedded resource name, or every lookup returns null.
    /// </summary>
    private static readonly ResourceManager Recursos = new("TorvoTec.App.Idiomas.Textos", typeof(Textos).Assembly);

    /// <summary>Los idiomas que ofrece la interfaz.</summary>
    public static IReadOnlyList<IdiomaDeLaInterfaz> Disponibles { get; } =
    [
        new("es", "Español"),
        new("en", "English"),
        new("pt", "Português"),
        new("it", "Italiano"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("pl", "Polski"),
        new("zh-Hans", "简体中文"),
        new("zh-Hant", "繁體中文"),
    ];

    /// <summary>Salta al cambiar el idioma.</summary>
    private static event System.Action? IdiomaCambiado;

    /// <summary>
    /// Hace que una pantalla se repinte cada vez que cambie el idioma mientras esté cargada.
    /// </summary>
    /// <remarks>
    /// Al cargarse la pantalla se engancha <paramref name="repintar"/> al cambio de idioma, y al
    /// descargarse se suelta; el repintado se manda al despachador de la propia pantalla.
    /// </remarks>
    public static void AlCambiarElIdioma(FrameworkElement pantalla, System.Action repintar)
    {
        // BeginInvoke queues the repaint on the screen's own dispatcher, so it runs on that
        // screen's thread whichever thread called Aplicar.
        void alPonerse() => pantalla.Dispatcher.BeginInvoke(repintar);
        // Removing before adding keeps a screen that loads repeatedly from stacking handlers; the
        // static event would otherwise repaint it several times per change.
        pantalla.Loaded += (_, _) => { IdiomaCambiado -= alPonerse; IdiomaCambiado += alPonerse; };
        // Unhooking on unload stops the static event from keeping an unloaded screen referenced.
        pantalla.Unloaded += (_, _) => IdiomaCambiado -= alPonerse;
    }

    /// <summary>Cambia el idioma de la interfaz, por el catálogo del código si hay alguno y en caso contrario de castellano.</summary>
    public static void Aplicar(string codigo)
    {
        // The match ignores case. An unknown code falls back to the first entry, "es".
        var idioma = Disponibles.FirstOrDefault(i => string.Equals(i.Codigo, codigo, System.StringComparison.OrdinalIgnoreCase))
            ?? Disponibles[0];

        var cultura = CultureInfo.GetCultureInfo(idioma.Codigo);
        // Los textos se sacan con la cultura del idioma; las cifras y fechas, con su cultura específica.
        CultureInfo.DefaultThreadCurrentUICulture = cultura;
        // The Default* properties do not change the current thread's culture, so it is set
        // explicitly as well.
        Thread.CurrentThread.CurrentUICulture = cultura;
        // Converts a neutral code into a specific culture with regional number and date formats,
        // e.g. "es" to "es-ES".
        var formato = CultureInfo.CreateSpecificCulture(idioma.Codigo);
        CultureInfo.DefaultThreadCurrentCulture = formato;
        Thread.CurrentThread.CurrentCulture = formato;

        // Both cultures are already in place here, so refreshed bindings read the new catalogue.
        // Bindings update before any repaint callbacks run.
        Observable.AvisarCambio();
        IdiomaCambiado?.Invoke();
    }

    /// <summary>El nombre de cada modo de captura en el idioma de la interfaz.</summary>
    public static string ModeName(ModoCaptura mode) => mode switch
    {
        ModoCaptura.Foto => T("Ui_Foto"),
        ModoCaptura.AiPhoto => T("Ui_FotoIa"),
        ModoCaptura.Gif => "GIF",
        ModoCaptura.Boomerang => T("Ui_Boomerang"),
        ModoCaptura.Video => T("Ui_Video"),
        ModoCaptura.Sticker => T("Ui_Sticker"),
        ModoCaptura.Caricatura => T("Ui_Caricatura"),
        _ => mode.ToString(),
    };

    /// <summary>El texto de una cadena en el idioma de la interfaz. Si no la encuentra, deja la clave entre corchetes.</summary>
    public static string T(string clave)
        => Recursos.GetString(clave, CultureInfo.CurrentUICulture) ?? $"[{clave}]";

    /// <summary>El texto de una cadena en el idioma de la interfaz, o null si no existe.</summary>
    public static string? Buscar(string clave)
        => Recursos.GetString(clave, CultureInfo.CurrentUICulture);

    /// <summary>El texto de una cadena rellenado con sus valores, a la cultura de las cifras.</summary>
    public static string T(string clave, params object[] valores)
        => string.Format(CultureInfo.CurrentCulture, T(clave), valores);

    /// <summary>Si la interfaz está en chino, que escribe las fechas con sus signos de año, mes y día.</summary>
    private static bool EnChino => CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "zh";

    /// <summary>La fecha abreviada con su día de la semana.</summary>
    public static string FechaConDia(System.DateTime fecha) => fecha.ToString(
        EnChino ? "yyyy'年'M'月'd'日' ddd" : "ddd, d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>La fecha abreviada.</summary>
    public static string Fecha(System.DateTime fecha) => fecha.ToString(
        EnChino ? "yyyy'年'M'月'd'日'" : "d MMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>Día y mes, sin el año.</summary>
    public static string DiaYMes(System.DateTime fecha) => fecha.ToString(
        EnChino ? "M'月'd'日'" : "d MMM", CultureInfo.CurrentCulture);

    /// <summary>La hora con el formato de 12 o 24 horas y los rótulos AM/PM del idioma.</summary>
    public static string Hora(System.TimeOnly hora) => FormatoDeHora.Formatear(
        hora, FormatoDeHora.Usa12Horas, T("Hora_AM"), T("Hora_PM"), EnChino);

    /// <summary>El día y la hora; en chino va primero el día y en los demás idiomas primero la hora.</summary>
    public static string DiaYHora(System.DateTime fecha)
    {
        var dia = DiaYMes(fecha);
        var hora = Hora(System.TimeOnly.FromDateTime(fecha));
        return EnChino ? dia + " " + hora : hora + " · " + dia;
    }

    /// <summary>
    /// Un enlace de un solo sentido al indexador de <see cref="Observable"/> con la clave dada, que se
    /// vuelve a leer en cuanto <see cref="Textos.Aplicar"/> cambia el idioma.
    /// </summary>
    internal static object CrearEnlace(string clave) => new Binding("[" + clave + "]") { Source = Observable.Instancia, Mode = BindingMode.OneWay };

    /// <summary>El catálogo expuesto con el indexador en que se apoya el enlace de <see cref="TExtension"/>.</summary>
    private sealed class Observable : INotifyPropertyChanged
    {
        /// <summary>
        /// A single shared source, so one notification reaches every binding.
        /// </summary>
        public static readonly Observable Instancia = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Binding paths "[clave]" resolve through this indexer.
        /// </summary>
        public string this[string clave] => T(clave);

        /// <summary>
        /// An empty property name tells WPF that every property changed, so every indexer binding
        /// reads its key again.
        /// </summary>
        public static void AvisarCambio()
            => Instancia.PropertyChanged?.Invoke(Instancia, new PropertyChangedEventArgs(string.Empty));
    }
}
