/*
 * Links the general settings page to an AjustesAplicacion instance. The constructor copies the
 * model into the controls while _cargando is true, then attaches the handlers. The unit list
 * writes back and saves at once. Each export toggle or checkbox copies every export flag into the
 * model through Guardar. The folder buttons create the chosen folder, test it and show the result
 * in EstadoExportacion.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using TorvoTec.App.Controles;
using TorvoTec.App.Idiomas;
using TorvoTec.Core.Modelo;

namespace TorvoTec.App.Vistas;

/// <summary>Los ajustes generales de la aplicación: la unidad de medida, la carpeta de datos y la exportación.</summary>
public partial class PaginaGeneral
{
    private readonly AjustesAplicacion _ajustes;
    /// <summary>
    /// Stays true while the constructor fills the controls, so AlCambiarUnidad and Guardar ignore
    /// change events caused by that initial load.
    /// </summary>
    private bool _cargando = true;

    public PaginaGeneral(AjustesAplicacion ajustes)
    {
        InitializeComponent();
        _ajustes = ajustes;

        // El índice del desplegable corre a la par de la unidad.
        ListaUnidad.SelectedIndex = (int)ajustes.UnidadDeMedida;
        CampoCarpetaDatos.Text = ajustes.CarpetaDeDatos;

        InterruptorExportacion.IsChecked = ajustes.Exportacion.Habilitada;
        CasillaImpresiones.IsChecked = ajustes.Exportacion.Impresiones;
        CasillaOriginales.IsChecked = ajustes.Exportacion.Originales;
        CasillaGifs.IsChecked = ajustes.Exportacion.Gifs;
        CasillaVideos.IsChecked = ajustes.Exportacion.Videos;
        CasillaSubcarpetaPorEvento.IsChecked = ajustes.Exportacion.UnaSubcarpetaPorEvento;
        CampoCarpetaExportacion.Text = ajustes.Exportacion.CarpetaDestino ?? string.Empty;

        MostrarEstadoDeLaExportacion();
        _cargando = false;

        // Runs after _cargando is cleared, so it sets the panel's enabled state and also repaints
        // the status text.
        ActualizarDisponibilidad();
        // The handlers are attached only after the controls hold the loaded values.
        Suscribir();
    }

    private void Suscribir()
    {
        // The export toggle also refreshes the panel, because turning it off disables every
        // checkbox inside PanelExportacion at once.
        InterruptorExportacion.Click += (_, _) =>
        {
            Guardar();
            ActualizarDisponibilidad();
        };
        CasillaImpresiones.Click += (_, _) => Guardar();
        CasillaOriginales.Click += (_, _) => Guardar();
        CasillaSubcarpetaPorEvento.Click += (_, _) => Guardar();
        CasillaGifs.Click += (_, _) => Guardar();
        CasillaVideos.Click += (_, _) => Guardar();
    }

    private void AlCambiarUnidad(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and that value cannot be cast to a unit.
        if (_cargando || ListaUnidad.SelectedIndex < 0) return;

        // The list index becomes the enum value, so the items must be in the same order as the
        // UnidadDeMedida members; index 1 maps to the member with value 1.
        _ajustes.UnidadDeMedida = (UnidadDeMedida)ListaUnidad.SelectedIndex;

        // The paper formats receive the new unit before the settings are written to disk.
        FormatosDePapel.Unidad = _ajustes.UnidadDeMedida;
        App.GuardarAjustesAhora();
    }

    /// <summary>El panel de exportación se deshabilita entero en lugar de casilla por casilla.</summary>
    private void ActualizarDisponibilidad()
    {
        PanelExportacion.IsEnabled = InterruptorExportacion.IsChecked == true;
        if (!_cargando) MostrarEstadoDeLaExportacion();
    }

    private void Guardar()
    {
        if (_cargando) return;

        // IsChecked is a nullable bool, so comparing with true turns an indeterminate or null
        // state into false.
        _ajustes.Exportacion.Habilitada = InterruptorExportacion.IsChecked == true;
        _ajustes.Exportacion.UnaSubcarpetaPorEvento = CasillaSubcarpetaPorEvento.IsChecked == true;
        _ajustes.Exportacion.Impresiones = CasillaImpresiones.IsChecked == true;
        _ajustes.Exportacion.Originales = CasillaOriginales.IsChecked == true;
        _ajustes.Exportacion.Gifs = CasillaGifs.IsChecked == true;
        _ajustes.Exportacion.Videos = CasillaVideos.IsChecked == true;
    }

    /// <summary>Si el programa puede crear y escribir en esa carpeta, sin dejar ningún archivo que lo estorbe después.</summary>
    internal static bool CarpetaUtilizable(string carpeta)
    {
        // Empty or blank paths are rejected before anything touches the disk.
        if (string.IsNullOrWhiteSpace(carpeta)) return false;
        try
        {
            Directory.CreateDirectory(carpeta);
            // A Guid in "N" format gives 32 hex digits with no hyphens, so the probe file cannot
            // overwrite an existing file and is deleted right after writing.
            var prueba = Path.Combine(carpeta, $".escritura-{Guid.NewGuid():N}");
            File.WriteAllText(prueba, string.Empty);
            File.Delete(prueba);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private void AlElegirCarpetaDeDatos(object sender, RoutedEventArgs e)
    {
        var carpeta = SelectorDeCarpeta.Pedir(Textos.T("Vis_CarpetaDelMaterial"), _ajustes.CarpetaDeDatos);
        // When Pedir returns null, the setting stays unchanged.
        if (carpeta is null) return;

        // The data folder is tested before it is stored, so an unusable choice leaves
        // CarpetaDeDatos as it was.
        if (!CarpetaUtilizable(carpeta))
        {
            Alertas.Error(Textos.T("Vis_CarpetaNoUtilizable"), Textos.T("Ui_Carpeta_De_Datos"));
            return;
        }

        _ajustes.CarpetaDeDatos = carpeta;
        CampoCarpetaDatos.Text = carpeta;

        Alertas.Informacion(Textos.T("Vis_AvisoCarpetaDeDatos"), Textos.T("Ui_Carpeta_De_Datos"));
    }

    private void AlElegirCarpetaDeExportacion(object sender, RoutedEventArgs e)
    {
        var carpeta = SelectorDeCarpeta.Pedir(Textos.T("Vis_CarpetaLimpia"), _ajustes.Exportacion.CarpetaDestino);
        if (carpeta is null) return;

        // The export folder is stored before any test, so a failed CrearYComprobar only shows an
        // error and keeps the new path.
        _ajustes.Exportacion.CarpetaDestino = carpeta;
        CampoCarpetaExportacion.Text = carpeta;

        CrearYComprobar(carpeta);
    }

    /// <summary>Vuelve a crear y comprobar la carpeta escrita en el campo, por si se ha borrado.</summary>
    private void AlCrearCarpetaDeExportacion(object sender, RoutedEventArgs e)
    {
        // The text is trimmed from the field, which can differ from the stored CarpetaDestino.
        var carpeta = CampoCarpetaExportacion.Text.Trim();
        if (string.IsNullOrWhiteSpace(carpeta))
        {
            EstadoExportacion.Text = Textos.T("Vis_PrimeroElijaCarpeta");
            return;
        }

        CrearYComprobar(carpeta);
    }

    /// <summary>
    /// Se avisa de inmediato si no se puede escribir, en lugar de enterarse en mitad de un evento.
    /// Y se crean las subcarpetas, para saber de un vistazo dónde quedará cada cosa.
    /// </summary>
    private void CrearYComprobar(string carpeta)
    {
        // Comprobar yields error text or null; the property pattern binds only a non-null result.
        if (TorvoTec.Storage.ExportadorEnTiempoReal.Comprobar(carpeta) is { } error)
        {
            EstadoExportacion.Text = Textos.T("Vis_NoSePuedeEscribirCarpeta", error);
            EstadoExportacion.SetResourceReference(TextBlock.ForegroundProperty, "PincelError");
            return;
        }

        // The names of the subfolders are joined with commas into the success message.
        var creadas = TorvoTec.Storage.ExportadorEnTiempoReal.CrearSubcarpetas();
        EstadoExportacion.Text = Textos.T("Vis_CarpetaLista", string.Join(", ", creadas));
        EstadoExportacion.SetResourceReference(TextBlock.ForegroundProperty, "PincelExito");
    }

    private void MostrarEstadoDeLaExportacion()
    {
        var carpeta = _ajustes.Exportacion.CarpetaDestino;

        // A missing folder is shown in the error brush only when export is enabled, and in the dim
        // brush otherwise.
        if (string.IsNullOrWhiteSpace(carpeta))
        {
            EstadoExportacion.Text = Textos.T("Vis_SinCarpetaElegida");
            EstadoExportacion.SetResourceReference(TextBlock.ForegroundProperty,
                _ajustes.Exportacion.Habilitada ? "PincelError" : "PincelTextoTenue");
            return;
        }

        // Only existence is checked here; writability is tested only by CrearYComprobar.
        if (Directory.Exists(carpeta))
        {
            EstadoExportacion.Text = Textos.T("Vis_CarpetaExiste");
            EstadoExportacion.SetResourceReference(TextBlock.ForegroundProperty, "PincelExito");
        }
        else
        {
            EstadoExportacion.Text = Textos.T("Vis_CarpetaNoExiste");
            EstadoExportacion.SetResourceReference(TextBlock.ForegroundProperty, "PincelAviso");
        }
    }
}
