/*
 * Keeps an optional chosen time in _hora and a working time in _trabajo that the hour and minute
 * fields always display, so the fields hold a value even when no time is chosen. Arrow buttons
 * step the working time with wraparound and commit through Cambiar, which repaints the fields.
 * Typing commits through Fijar, which leaves the fields alone so the text being typed is not
 * rewritten. HoraCambiada is raised on every commit and when the time is cleared.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SkiaSharp;
using Material.Icons;
using Material.Icons.WPF;
using TorvoTec.Core.Modelo;
using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Controles;

/// <summary>Elige una hora en un desplegable, o ninguna.</summary>
public partial class SelectorDeHora : UserControl
{
    /// <summary>
    /// Null means no time is chosen, and the label then shows the no-time text.
    /// </summary>
    TimeOnly? _hora;
    /// <summary>
    /// True while PintarCampos writes the controls, so the change handlers this sets off return
    /// early instead of feeding those values back as edits.
    /// </summary>
    bool _pintando;

    public SelectorDeHora() { InitializeComponent(); PintarCampos(); PintarTexto(); }

    /// <summary>La hora - o <see langword="null"/> si no se ha elegido ninguna.</summary>
    public TimeOnly? Hora
    {
        get => _hora;
        // Null leaves _trabajo untouched, so the fields keep the last time; this setter does not
        // raise HoraCambiada.
        set { _hora = value; if (value is { } h) _trabajo = h; PintarCampos(); PintarTexto(); }
    }

    public event System.Action? HoraCambiada;

    TimeOnly _trabajo = new(9, 0);

    void PintarTexto()
    {      
        TextoHora.Text = _hora is { } h ? Textos.Hora(h) : Textos.T("Vis_SinHora");
    }

    void PintarCampos()
    {
        _pintando = true;
        CampoHoras.Text = (FormatoDeHora.Usa12Horas ? FormatoDeHora.Hora12(_trabajo.Hour) : _trabajo.Hour).ToString("00");
        CampoMinutos.Text = _trabajo.Minute.ToString("00");
        Formato12.IsChecked = FormatoDeHora.Usa12Horas;
        Formato24.IsChecked = !FormatoDeHora.Usa12Horas;
        CajaAmPm.Visibility = FormatoDeHora.Usa12Horas ? Visibility.Visible : Visibility.Collapsed;
        Manana.IsChecked = _trabajo.Hour < 12;
        Tarde.IsChecked = _trabajo.Hour >= 12;
        _pintando = false;
    }

    void Cambiar(TimeOnly nueva)
    {
        _trabajo = nueva;
        _hora = nueva;
        PintarCampos();
        PintarTexto();
        HoraCambiada?.Invoke();
    }

    /// <summary>
    /// Same as Cambiar but without PintarCampos, for handlers that run while the user is typing in
    /// a field.
    /// </summary>
    void Fijar(TimeOnly nueva)
    {
        _trabajo = nueva;
        _hora = nueva;
        PintarTexto();
        HoraCambiada?.Invoke();
    }

    void AlAbrir(object sender, RoutedEventArgs e) => PintarCampos();

    void AlCambiarFormato(object sender, RoutedEventArgs e)
    {
        if (_pintando) return;
        FormatoDeHora.Usa12Horas = Formato12.IsChecked == true;
        PintarCampos();
        PintarTexto();
    }

    void AlCambiarAmPm(object sender, RoutedEventArgs e)
    {
        if (_pintando) return;
        var tarde = Tarde.IsChecked == true;
        // Keeps the hour within its half of the day and adds 12 for the afternoon: 15:30 with
        // morning checked becomes 3:30, and 9:00 with afternoon checked becomes 21:00. With no
        // chosen time, only the working time moves and no event is raised.
        var nueva = new TimeOnly(_trabajo.Hour % 12 + (tarde ? 12 : 0), _trabajo.Minute);
        if (_hora is null) { _trabajo = nueva; PintarCampos(); }
        else Cambiar(nueva);
    }

    void AlSubirHora(object sender, RoutedEventArgs e) => Cambiar(new TimeOnly((_trabajo.Hour + 1) % 24, _trabajo.Minute));
    /// <summary>
    /// Adding 23 or 59 steps back without going negative: from hour 0 the hour goes to 23, and from
    /// minute 0 the minute goes to 59.
    /// </summary>
    void AlBajarHora(object sender, RoutedEventArgs e) => Cambiar(new TimeOnly((_trabajo.Hour + 23) % 24, _trabajo.Minute));
    void AlSubirMinuto(object sender, RoutedEventArgs e) => Cambiar(new TimeOnly(_trabajo.Hour, (_trabajo.Minute + 1) % 60));
    void AlBajarMinuto(object sender, RoutedEventArgs e) => Cambiar(new TimeOnly(_trabajo.Hour, (_trabajo.Minute + 59) % 60));

    void AlTeclearNumero(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    // El pegado se mira entero antes de entrar en el campo - si no, "abc" se colaba dígito a dígito.
    void AlPegar(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string texto || !texto.All(char.IsAsciiDigit))
            e.CancelCommand();
    }

    // null mientras se está a medio escribir - "1" aún no es ni las 10 ni la 1 y media.
    int? HoraEscrita()
    {
        if (!int.TryParse(CampoHoras.Text, out var h)) return null;
        if (!FormatoDeHora.Usa12Horas) return FormatoDeHora.HoraEscritaValida(h, false) ? h : null;
        return FormatoDeHora.HoraEscritaValida(h, true) ? FormatoDeHora.Hora24(h, Tarde.IsChecked == true) : null;
    }

    void AlEscribirHoras(object sender, TextChangedEventArgs e)
    {
        // Partial or invalid hour text is ignored until it forms a valid hour.
        if (_pintando || HoraEscrita() is not { } h) return;
        Fijar(new TimeOnly(h, _trabajo.Minute));
    }

    // Un minuto fuera de 0-59 no se acepta; la hora no se corrige detrás.
    void AlEscribirMinutos(object sender, TextChangedEventArgs e)
    {
        if (_pintando) return;
        if (int.TryParse(CampoMinutos.Text, out var m) && m is >= 0 and <= 59) Fijar(new TimeOnly(_trabajo.Hour, m));
    }

    /// <summary>
    /// Losing focus rewrites both fields from _trabajo, so ignored text is replaced and "7" becomes
    /// "07".
    /// </summary>
    void AlPerderElFocoHoras(object sender, RoutedEventArgs e) => PintarCampos();
    void AlPerderElFocoMinutos(object sender, RoutedEventArgs e) => PintarCampos();

    void AlAceptar(object sender, RoutedEventArgs e)
    {
        // Accepting commits even when the fields are half typed: each part that does not parse
        // falls back to the working time, and then Campo is unchecked.
        var minutos = int.TryParse(CampoMinutos.Text, out var m) && m is >= 0 and <= 59 ? m : _trabajo.Minute;
        Cambiar(new TimeOnly(HoraEscrita() ?? _trabajo.Hour, minutos));
        Campo.IsChecked = false;
    }

    void AlQuitarHora(object sender, RoutedEventArgs e)
    {
        // Only _hora is cleared, so the fields still show the last working time.
        _hora = null;
        PintarTexto();
        Campo.IsChecked = false;
        HoraCambiada?.Invoke();
    }
}
