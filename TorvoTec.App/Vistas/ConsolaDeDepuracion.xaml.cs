using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TorvoTec.App.Idiomas;

namespace TorvoTec.App.Vistas;

/// <summary>
/// La consola de depuración: lo que el programa va dejando en su registro, tal cual.
///
/// <para>Al abrirse copia las últimas líneas que el registro en disco ya guarda y luego pinta
/// las que van llegando.</para>
///
/// <para>Hay un temporizador de cuarto de segundo que, en vez de repintar al instante cada línea
/// que llega, las recoge todas de golpe y repinta una sola vez: así una ráfaga de líneas no
/// obliga a repintar el texto entero por cada una.</para>
///
/// <para>Tope holgado, sin ventana que deslice: quien quiera el caudal entero lo tiene en el
/// archivo del registro.</para>
/// </summary>
public partial class ConsolaDeDepuracion : UserControl
{
    /// <summary>El usuario ha cerrado la consola.</summary>
    public event Action? Cerrada;

    /// <summary>
    /// Las líneas que se guardan para mostrar: al pasar de mil se quedan las quinientas últimas.
    /// </summary>
    private readonly List<string> _lineas = [];

    /// <summary>
    /// Las líneas que han entrado desde el último repintado. El registro las anuncia desde
    /// cualquier hilo y esta cola la vacía el de la ventana: por eso va bajo candado.
    /// </summary>
    private readonly Queue<string> _llegadas = [];

    private readonly object _candado = new();

    private readonly System.Windows.Threading.DispatcherTimer _pintar = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    public ConsolaDeDepuracion()
    {
        InitializeComponent();

        // Con el registro en disco, abrir la consola ya no empieza de cero: se pinta lo que el
        // registro ha ido guardando hasta ese momento y luego van entrando las líneas nuevas.
        _lineas.AddRange(Camera.RegistroEnDisco.UltimasLineas());
        Repintar();

        TorvoTec.Camera.RegistroEnDisco.LineaAnotada += AlAnotar;
        _pintar.Tick += (_, _) => Volcar();
        _pintar.Start();

        // Abre listo para atender el teclado.
        Loaded += (_, _) => Focus();
        // The event is static. Unsubscribing and stopping the timer here keeps the log from
        // calling into a console that is gone.
        Unloaded += (_, _) =>
        {
            TorvoTec.Camera.RegistroEnDisco.LineaAnotada -= AlAnotar;
            _pintar.Stop();
        };
    }

    /// <summary>La consola solo se ofrece en las versiones de prueba, las que llevan guion.</summary>
    public static bool Disponible => App.Version.Split(' ')[0].Contains('-');

    /// <summary>
    /// El registro ha escrito una línea: se guarda y se espera al siguiente tic para pintarla.
    /// </summary>
    private void AlAnotar(string linea)
    {
        lock (_candado)
        {
            _llegadas.Enqueue(linea);
        }
    }
    /// <summary>
    /// El repintado del tic: recoge de golpe las líneas que han llegado, las añade a las guardadas
    /// y repinta una sola vez. Si no ha entrado ninguna, no toca nada.
    /// </summary>
    private void Volcar()
    {
        // The lock covers only the queue hand-off. The tick runs on the window's thread, so
        // _lineas and the repaint stay outside it.
        lock (_candado)
        {
            // With nothing new, the tick skips the full repaint, even though the timer keeps
            // firing.
            if (_llegadas.Count == 0)
            {
                return;
            }

            while (_llegadas.Count > 0)
            {
                _lineas.Add(_llegadas.Dequeue());
            }
        }

        // The cap applies only here. For example, 1001 lines drop the first 501 and keep the last
        // 500. Lines loaded in the constructor are not trimmed until new lines arrive.
        if (_lineas.Count > 1000)
        {
            _lineas.RemoveRange(0, _lineas.Count - 500);
        }

        Repintar();
    }
    #region El repintado

    /// <summary>
    /// Vuelve a montar el texto entero según el filtro, actualiza el contador y, si se está
    /// siguiendo, baja hasta el final.
    /// </summary>
    private void Repintar()
    {
        // A filter of only spaces trims to empty and shows every line. Matching ignores case.
        string filtro = Filtro.Text.Trim();

        // With no filter this is the stored list itself, not a copy.
        List<string> visibles = string.IsNullOrEmpty(filtro)
            ? _lineas
            : _lineas.Where(l => l.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();

        Lineas.Text = string.Join(Environment.NewLine, visibles);
        // Exactly one line uses the singular text. Zero and more use the plural with the count.
        Contador.Text = visibles.Count == 1
            ? Textos.T("Vis_UnaLinea")
            : Textos.T("Vis_VariasLineas", visibles.Count);

        // IsChecked is nullable. Only true follows the end of the text.
        if (Seguir.IsChecked == true)
        {
            Lineas.ScrollToEnd();
        }
    }

    /// <summary>Escribir en el filtro vuelve a pintar con el criterio nuevo.</summary>
    private void AlFiltrar(object sender, TextChangedEventArgs e) => Repintar();

    /// <summary>
    /// Vacía las líneas de la consola; el archivo del registro queda como estaba.
    /// </summary>
    private void AlLimpiar(object sender, RoutedEventArgs e)
    {
        _lineas.Clear();
        Repintar();
    }
    #endregion

    #region Copiar, abrir la carpeta y cerrar

    /// <summary>
    /// Copia el texto que se está viendo —no el entero— al portapapeles, para pegárselo a quien
    /// esté pidiendo ayuda.
    /// </summary>
    private void AlCopiar(object sender, RoutedEventArgs e)
    {
        try
        {
            // Lineas.Text holds only the filtered lines, so a filter limits what gets copied.
            System.Windows.Clipboard.SetText(Lineas.Text);
        }
        catch (COMException)
        {
            // Otro programa retiene el portapapeles: no se copia y no pasa nada más.
        }
    }

    /// <summary>
    /// Abre la carpeta de registros en el explorador de archivos.
    /// </summary>
    private void AlAbrirCarpeta(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute is what lets a folder path open in the file explorer instead of being
            // run as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Core.RutasDeDatos.Registros)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Se deja constancia en el registro y no pasa nada más, que la carpeta está donde
            // está y se puede llegar a ella por otra vía.
            TorvoTec.Camera.RegistroEnDisco.Anotar("app", "No se pudo abrir la carpeta de registros: " + ex.Message);
        }
    }

    /// <summary>El botón de cerrar.</summary>
    private void AlCerrar(object sender, RoutedEventArgs e) => Cerrada?.Invoke();

    private void AlPulsarTecla(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key is not System.Windows.Input.Key.Escape)
        {
            return;
        }

        // Marking it handled stops Escape from travelling further once the console has closed.
        e.Handled = true;
        Cerrada?.Invoke();
    }
    #endregion
}
