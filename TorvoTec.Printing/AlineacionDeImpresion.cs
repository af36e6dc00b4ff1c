using System.Drawing;
using TorvoTec.Core.Modelo;

namespace TorvoTec.Printing;

/// <summary>Dónde cae la foto en el papel: el área útil de la impresora y la corrección de tamaño.</summary>
public static class AlineacionDeImpresion
{
    public const int EscalaMinima = 90, EscalaMaxima = 110;
    public const int DesplazamientoMaximo = 50;

    /// <summary>
    /// Reduce o amplía la hoja y la centra, desplazada lo pedido. La escala actúa
    /// sobre la página completa: la hoja se achica o se agranda como un todo.
    /// </summary>
    public static Rectangle CalcularDestino(Rectangle pagina, Impresora ajustes)
    {
        // The value is clamped to 90–110 %. For example, Escala 105 on a 1000-wide page gives
        // 1050.
        double factor = Math.Clamp(ajustes.Escala, EscalaMinima, EscalaMaxima) / 100.0;
        int ancho = (int)Math.Round(pagina.Width * factor);
        int alto = (int)Math.Round(pagina.Height * factor);

        // (1000 - 1050) / 2 = -25 keeps the scaled sheet centred. The shift then moves it by at
        // most ±50 page units.
        int x = pagina.X + (pagina.Width - ancho) / 2 + Math.Clamp(ajustes.PosicionHorizontal, -DesplazamientoMaximo, DesplazamientoMaximo);
        int y = pagina.Y + (pagina.Height - alto) / 2 + Math.Clamp(ajustes.PosicionVertical, -DesplazamientoMaximo, DesplazamientoMaximo);

        return new Rectangle(x, y, ancho, alto);
    }

    /// <summary>
    /// Lo que realmente se dibuja: la página tal cual si la impresión se hace sin correcciones,
    /// o la página con la escala y el desplazamiento aplicados.
    /// </summary>
    public static Rectangle DestinoPara(Rectangle pagina, Impresora ajustes)
    {
        return ajustes.SinCorreccion ? pagina : CalcularDestino(pagina, ajustes);
    }

    /// <summary>Si la imagen y la hoja no tienen la misma orientación hay que girar la imagen.</summary>
    public static bool NecesitaGiro(Size imagen, Size pagina)
    {
        bool apaisadaImagen = imagen.Width > imagen.Height;
        bool apaisadaHoja = pagina.Width > pagina.Height;
        // A square counts as upright on both sides, so a square image never needs turning.
        return apaisadaImagen != apaisadaHoja;
    }
}
