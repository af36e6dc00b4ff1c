using System.Globalization;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// Cómo se muestra y se escribe la hora: en 12 o 24 horas.
/// </summary>
/// <remarks>
/// El valor inicial de <see cref="Usa12Horas"/> sale del patrón de hora corta de la cultura
/// actual: si trae <c>tt</c>, se usan 12 horas. La interfaz lo actualiza al cambiar el ajuste.
/// </remarks>
public static class FormatoDeHora
{
    /// <summary>La hora en 12 horas que corresponde a una hora en 24.</summary>
    public static int Hora12(int hora24) => hora24 % 12 is 0 ? 12 : hora24 % 12;

    /// <summary>La hora en 24 que se forma con las horas de 12 y la marca de pm.</summary>
    public static int Hora24(int hora12, bool pm) => (hora12 % 12) + (pm ? 12 : 0);

    /// <summary>El valor escrito cuadra con el formato, para confirmarlo al salir de la casilla.</summary>
    public static bool HoraEscritaValida(int valor, bool doceHoras)
        => doceHoras ? valor is >= 1 and <= 12 : valor is >= 0 and <= 23;

    /// <summary>La hora en la cadena corta del rótulo y la casilla: con la marca am/pm delante o detrás.</summary>
    public static string Formatear(TimeOnly hora, bool doceHoras, string am, string pm,
        bool marcaDelante = false)
    {
        if (!doceHoras)
            return $"{hora.Hour:00}:{hora.Minute:00}";

        string marca = $"{Hora12(hora.Hour):00}:{hora.Minute:00}";
        // Hour 12 takes pm and hour 0 takes am; with Hora12, 0:05 reads "12:05 am" and 12:30 reads
        // "12:30 pm".
        string medio = hora.Hour >= 12 ? pm : am;
        // A leading mark gets no space before the time.
        return marcaDelante ? medio + marca : marca + " " + medio;
    }

    /// <summary>
    /// Read once, from the culture current when the class is first used. Later culture changes
    /// count only through the setter.
    /// </summary>
    public static bool Usa12Horas { get; set; } =
        CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("tt");
}
