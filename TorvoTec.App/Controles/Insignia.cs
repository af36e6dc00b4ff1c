namespace TorvoTec.App.Controles;

/// <summary>La insignia de una ficha del panel: un número de pendientes, un aviso o nada.</summary>
public static class Insignia
{
    public enum Pinta { Oculta, Conteo, Aviso }

    /// <summary>Más de esto se enseña como «99+».</summary>
    public const int MaximoVisible = 99;

    /// <summary>Un problema manda sobre el conteo (se pinta «!»); sin pendientes no hay insignia.</summary>
    public static (Pinta Pinta, string Etiqueta) Decidir(int cuantos, bool hayProblema) =>
        hayProblema ? (Pinta.Aviso, "!")
        : cuantos <= 0 ? (Pinta.Oculta, string.Empty)
        : (Pinta.Conteo, cuantos > MaximoVisible ? $"{MaximoVisible}+" : cuantos.ToString());

    /// <summary>«1 foto», «3 fotos»: el número con la palabra en singular o plural.</summary>
    public static string Explicacion(int cuantos, string singular, string plural) =>
        $"{cuantos} {(cuantos == 1 ? singular : plural)}";
}
