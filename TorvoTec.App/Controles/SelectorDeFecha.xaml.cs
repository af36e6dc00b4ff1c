using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TorvoTec.App.Controles;

/// <summary>
/// Escoger una fecha del calendario, y no teclearla: un botón que despliega el mes, con el
/// día elegido marcado y el de hoy señalado, y flechas para pasar de mes.
/// </summary>
public partial class SelectorDeFecha : UserControl
{
    // El mes que se está enseñando: su día primero.
    private DateOnly _mes = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateOnly? _fecha;

    public SelectorDeFecha()
    {
        InitializeComponent();
        CultureInfo cultura = CultureInfo.CurrentCulture;
        int primero = (int)cultura.DateTimeFormat.FirstDayOfWeek;
        for (int i = 0; i < 7; i++)
        {
            // Wraps past Saturday: with a Monday start, i = 6 gives 7 % 7 = Sunday.
            string diaDeLaSemana = cultura.DateTimeFormat.GetShortestDayName((DayOfWeek)((primero + i) % 7));
            CabeceraDeDias.Children.Add(new TextBlock
            {
                Text = diaDeLaSemana, Style = (Style)FindResource("TextoPequeno"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            });
        }

        PintarMes();
    }

    /// <summary>La fecha elegida. Nula si no se ha elegido ninguna.</summary>
    public DateOnly? Fecha
    {
        get => _fecha;
        set
        {
            _fecha = value;
            // A null date leaves the shown month where it is.
            if (value is DateOnly f) _mes = new DateOnly(f.Year, f.Month, 1);
            TextoFecha.Text = value?.ToString("D", CultureInfo.CurrentCulture) ?? Idiomas.Textos.T("Ui_Elegir_Fecha");
            TextoFecha.Opacity = value is null ? 0.6 : 1;
            PintarMes();
            // Raised on every set, even with the same value or from code.
            FechaCambiada?.Invoke();
        }
    }

    /// <summary>Avisa cada vez que cambia la fecha.</summary>
    public event Action? FechaCambiada;

    private void PintarMes()
    {
        CultureInfo cultura = CultureInfo.CurrentCulture;
        string mes = _mes.ToString("MMMM yyyy", cultura);
        TextoMes.Text = char.ToUpper(mes[0], cultura) + mes[1..];

        Dias.Children.Clear();
        int primero = (int)cultura.DateTimeFormat.FirstDayOfWeek;
        // Days shown from the previous month so the 1st lands under its weekday; the +7 keeps it
        // non-negative. Example: 1st on Wednesday (3), weeks starting Monday (1): (3 - 1 + 7) % 7
        // = 2 leading days.
        int huecos = ((int)_mes.DayOfWeek - primero + 7) % 7;
        DateOnly dia = _mes.AddDays(-huecos);
        DateOnly hoy = DateOnly.FromDateTime(DateTime.Today);
        // Six rows of seven. At most 6 leading days plus 31 is 37, so any month fits, and the grid
        // never changes size.
        for (int i = 0; i < 42; i++)
        {
            DateOnly este = dia.AddDays(i);
            var casilla = new ToggleButton
            {
                Content = este.Day.ToString(cultura),
                Style = (Style)FindResource("Dia"),
                IsChecked = este == _fecha,
                Tag = este.Month != _mes.Month ? "fuera" : este == hoy ? "hoy" : null,
                DataContext = este
            };
            casilla.Click += AlElegirDia;
            Dias.Children.Add(casilla);
        }
    }

    private void AlElegirDia(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { DataContext: DateOnly dia }) return;
        Fecha = dia;
        // Unchecking Campo closes the drop-down after a pick.
        Campo.IsChecked = false;
    }

    // Al abrir el desplegable se vuelve a pintar el mes.
    private void AlAbrir(object sender, RoutedEventArgs e) => PintarMes();

    private void AlMesAnterior(object sender, RoutedEventArgs e) { _mes = _mes.AddMonths(-1); PintarMes(); }
    private void AlMesSiguiente(object sender, RoutedEventArgs e) { _mes = _mes.AddMonths(1); PintarMes(); }

    private void AlElegirHoy(object sender, RoutedEventArgs e)
    {
        Fecha = DateOnly.FromDateTime(DateTime.Today);
        Campo.IsChecked = false;
    }
}
