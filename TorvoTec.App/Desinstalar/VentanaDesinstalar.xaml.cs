/*
 * Shows a summary of the program size, the data size and the event count, then lets the user
 * choose to copy, delete or keep the data before uninstalling. Continue runs the steps in a fixed
 * order: export the copy, delete the data, then launch the native uninstaller, closing the window
 * only when all of them succeed. When the chosen option deletes data, the first click only asks
 * for confirmation and the second click does the work. Changing the option clears that
 * confirmation.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using TorvoTec.App.Idiomas;
using TorvoTec.Storage;

namespace TorvoTec.App.Desinstalar;

/// <summary>La ventana que pregunta por los datos antes de echar a andar al desinstalador.</summary>
public partial class VentanaDesinstalar : Window
{
    private readonly Desinstalacion _desinstalacion;
    private readonly ResumenDeDatos _resumen;
    /// <summary>
    /// Set by the first click on Continue when the choice deletes data. Any option change clears
    /// it, so the second click confirms only the option that is currently shown.
    /// </summary>
    private bool _borradoConfirmado;

    public VentanaDesinstalar(Desinstalacion desinstalacion, string carpetaDeEventos)
    {
        InitializeComponent();

        _desinstalacion = desinstalacion;
        _resumen = desinstalacion.Resumir(carpetaDeEventos);

        TextoTamanos.Text = Textos.T("Cab_DesinstTamanos", Tamano(_resumen.BytesDelPrograma), Tamano(_resumen.BytesDeDatos),
            _resumen.Eventos == 1 ? Textos.T("Cab_DesinstUnEvento") : Textos.T("Cab_DesinstEventos", _resumen.Eventos));
        TextoRuta.Text = _resumen.CarpetaDeDatos;
        TextoRuta.ToolTip = _resumen.CarpetaDeDatos;

        // Without data, the three options that copy or delete are disabled, so neither Copia nor
        // Borra can become true through them.
        if (!_resumen.HayDatos)
        {
            OpcionCopiarYConservar.IsEnabled = false;
            OpcionCopiarYBorrar.IsEnabled = false;
            OpcionBorrar.IsEnabled = false;
        }
    }

    /// <summary>
    /// OpcionCopiarYBorrar counts for both Copia and Borra, so that option exports first and then
    /// deletes.
    /// </summary>
    private bool Copia => OpcionCopiarYConservar.IsChecked == true || OpcionCopiarYBorrar.IsChecked == true;
    private bool Borra => OpcionCopiarYBorrar.IsChecked == true || OpcionBorrar.IsChecked == true;

    /// <summary>Cada vez que se elige una opción se vuelve a empezar: hay que repasar la confirmación también al volver atrás.</summary>
    private void AlCambiarOpcion(object sender, RoutedEventArgs e)
    {
        _borradoConfirmado = false;
        if (Confirmacion is null) return; // Por cuando el evento salta al marcarse la primera opción, antes de que se creen estas piezas.
        Confirmacion.Visibility = Visibility.Collapsed;
        Estado.Visibility = Visibility.Collapsed;
        TextoContinuar.Text = Textos.T("Ui_Continuar");
        IconoContinuar.Kind = Material.Icons.MaterialIconKind.ArrowRight;
    }

    private async void AlContinuar(object sender, RoutedEventArgs e)
    {
        // Borrar datos pide una segunda pulsación.
        if (Borra && !_borradoConfirmado)
        {
            _borradoConfirmado = true;
            TextoConfirmacion.Text = OpcionCopiarYBorrar.IsChecked == true ? Textos.T("Cab_DesinstCopiaYBorra") : Textos.T("Cab_DesinstBorraSinCopia");
            Confirmacion.Visibility = Visibility.Visible;
            TextoContinuar.Text = Textos.T("Cab_DesinstBorrarDatos");
            IconoContinuar.Kind = Material.Icons.MaterialIconKind.TrashCanOutline;
            return;
        }

        // These checks run before the save dialog, so the user is not asked for a backup path when
        // the uninstall cannot go ahead anyway.
        if (!_desinstalacion.HayDesinstaladorNativo)
        {
            MostrarEstado(Textos.T("Cab_DesinstSinSetup"), error: true);
            return;
        }
        if (Desinstalacion.HayOtraCopiaAbierta())
        {
            MostrarEstado(Textos.T("Cab_DesinstOtraVentana"), error: true);
            return;
        }

        // Stays null when nothing is copied, and that skips the export step below.
        string? destino = null;
        if (Copia)
        {
            var elegir = new SaveFileDialog
            {
                Title = Textos.T("Cab_DesinstTituloCopia"),
                FileName = $"TorvoTec-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                Filter = Textos.T("Cab_DesinstFiltroCopia"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            };
            if (elegir.ShowDialog(this) != true) return; // Si se cancela, la ventana sigue abierta.
            destino = elegir.FileName;
        }

        Ocupado(true);
        MostrarEstado(Textos.T("Cab_DesinstPreparando"));
        try
        {
            // Each step returns a failure text, or null on success. Export comes before deletion,
            // so data is deleted only after a good copy. Any failure shows its message and
            // returns, which leaves the window open while finally re-enables the controls.
            if (destino is not null) { if (await _desinstalacion.ExportarAsync(destino) is { } fallo) { MostrarEstado(Textos.T("Cab_DesinstFalloCopia", fallo), error: true); return; } }
            if (Borra) { if (await _desinstalacion.BorrarDatosAsync() is { } fallo) { MostrarEstado(Textos.T("Cab_DesinstFalloBorrar", fallo), error: true); return; } }
            // The window closes only once the native uninstaller has started. A false result here
            // keeps it open with an error.
            if (!_desinstalacion.LanzarDesinstaladorNativo()) { MostrarEstado(Textos.T("Cab_DesinstSinWindows"), error: true); return; }
            Close();
        }
        finally
        {
            Ocupado(false);
        }
    }

    private void AlCancelar(object sender, RoutedEventArgs e) => Close();

    private void AlArrastrar(object sender, MouseButtonEventArgs e) => DragMove();

    /// <summary>
    /// Locks the options and every button during the async work, so the steps cannot start twice
    /// and the window cannot be closed halfway through.
    /// </summary>
    private void Ocupado(bool ocupado)
    {
        Opciones.IsEnabled = !ocupado;
        BotonContinuar.IsEnabled = !ocupado;
        BotonCancelar.IsEnabled = !ocupado;
        BotonCerrar.IsEnabled = !ocupado;
    }

    private void MostrarEstado(string texto, bool error = false)
    {
        TextoEstado.Text = texto;
        IconoEstado.Kind = error ? Material.Icons.MaterialIconKind.Alert : Material.Icons.MaterialIconKind.Loading;
        IconoEstado.Foreground = (System.Windows.Media.Brush)FindResource(error ? "PincelError" : "PincelInformacion");
        Estado.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, with negatives clamped
    /// to 0. For example, 1536 gives "1.5 KB", and 5,000,000 gives 4882.8, then 4.77, shown as "4.8
    /// MB".
    /// </summary>
    private static string Tamano(long bytes)
    {
        string[] ordenes = ["B", "KB", "MB", "GB", "TB"];
        double valor = Math.Max(0, bytes);
        int orden = 0;
        while (valor >= 1024 && orden < ordenes.Length - 1) { valor /= 1024; orden++; }
        return string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", valor, ordenes[orden]);
    }
}
