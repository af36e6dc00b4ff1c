/*
 * Builds the factory templates from the static Definiciones table, where each row gives a number,
 * a paper size, an orientation and photo slots expressed as fractions of the page. Crear turns a
 * row into a Plantilla with its pixel size and one CapaFoto per slot. Todas runs Crear over every
 * row. Buscar reuses Es and Todas to resolve an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorvoTec.Core.Idiomas;

namespace TorvoTec.Core.Modelo;

/// <summary>Las 12 plantillas que vienen de fábrica.</summary>
public static class PlantillasPredeterminadas
{
    /// <summary>Las de fábrica llevan este prefijo en su identificador.</summary>
    public const string Prefijo = "predeterminada-";

    /// <summary>
    /// Every read runs Crear again, so each caller gets newly built Plantilla objects and the name
    /// lookup through TextosDelNucleo.T runs again each time.
    /// </summary>
    public static IReadOnlyList<Plantilla> Todas => new List<Plantilla>(Definiciones.Select(Crear));

    /// <summary>
    /// A null id makes the conditional call yield null, which is not equal to true, so the result
    /// is false. The prefix check is ordinal, so it is case-sensitive.
    /// </summary>
    public static bool Es(string? id) => id?.StartsWith(Prefijo, StringComparison.Ordinal) == true;

    /// <summary>
    /// Ids without the prefix return null without building anything. A prefixed id that matches no
    /// row, such as "predeterminada-13", also gives null.
    /// </summary>
    public static Plantilla? Buscar(string? id) => Es(id) ? Todas.FirstOrDefault(p => p.Id == id) : null;

    private static Plantilla Crear(Definicion definicion)
    {
        // Medidas returns portrait sizes, and horizontal templates swap them. For example,
        // CuatroPorSeis goes from 1200x1800 to 1800x1200.
        var (ancho, alto) = Medidas(definicion.Papel);
        if (definicion.Orientacion == Orientacion.Horizontal)
            (ancho, alto) = (alto, ancho);

        // The number is padded to two digits for both the id and the text key, so 5 gives
        // "predeterminada-05" and "Nuc_PlantillaPredeterminada_05".
        var plantilla = new Plantilla
        {
            Id = Prefijo + definicion.Numero.ToString("00"),
            Nombre = TextosDelNucleo.T("Nuc_PlantillaPredeterminada_" + definicion.Numero.ToString("00")),
            TamanoPapel = definicion.Papel,
            Orientacion = definicion.Orientacion,
            AnchoPx = ancho,
            AltoPx = alto,
        };

        // Layer ids follow slot order (foto1, foto2…), while Indice is Captura + 1, so several
        // slots can show the same capture. Row 3 has six slots over captures 0, 1 and 2.
        for (var i = 0; i < definicion.Huecos.Length; i++)
        {
            var hueco = definicion.Huecos[i];
            // X and width are fractions of the page width, and Y is a fraction of the page height.
            // The height comes from width / Proporcion, so the slot keeps its aspect ratio
            // whatever the page height. For row 1, slot 0 on 600x1800 gives X 60, Y 54, and width
            // and height both 480.
            var fotoAncho = hueco.Ancho * ancho;

            plantilla.Capas.Add(new CapaFoto
            {
                Id = "foto" + (i + 1),
                Nombre = $"Foto {hueco.Captura + 1}",
                Indice = hueco.Captura + 1,
                X = Math.Round(hueco.X * ancho),
                Y = Math.Round(hueco.Y * alto),
                Ancho = Math.Round(fotoAncho),
                Alto = Math.Round(fotoAncho / hueco.Proporcion),
            });
        }

        return plantilla;
    }

    /// <summary>
    /// Any paper size not named here falls back to 1200x1800, and that includes CuatroPorSeis.
    /// </summary>
    private static (int Ancho, int Alto) Medidas(TamanoPapel papel) => papel switch
    {
        TamanoPapel.DosPorSeis => (600, 1800),
        TamanoPapel.CuatroYMedioPorOcho => (1350, 2400),
        _ => (1200, 1800),
    };

    /// <summary>
    /// Each row holds the number, paper, orientation and slots, where each slot is (capture, X, Y,
    /// width fraction, width/height ratio).
    /// </summary>
    private static readonly Definicion[] Definiciones =
    {
        new(1, TamanoPapel.DosPorSeis, Orientacion.Vertical, new Hueco[]
        {
            new(0, 0.1, 0.03, 0.8, 1),
            new(1, 0.1, 0.316, 0.8, 1),
            new(2, 0.1, 0.602, 0.8, 1),
        }),
        new(2, TamanoPapel.DosPorSeis, Orientacion.Vertical, new Hueco[]
        {
            new(0, 0.1, 0.05, 0.8, 1.5),
            new(1, 0.1, 0.24, 0.8, 1.5),
            new(2, 0.1, 0.43, 0.8, 1.5),
            new(3, 0.1, 0.62, 0.8, 1.5),
        }),
        new(3, TamanoPapel.CuatroPorSeis, Orientacion.Vertical, new Hueco[]
        {
            new(0, 0.05, 0.025, 0.4, 1),
            new(0, 0.55, 0.025, 0.4, 1),
            new(1, 0.05, 0.311, 0.4, 1),
            new(1, 0.55, 0.311, 0.4, 1),
            new(2, 0.05, 0.597, 0.4, 1),
            new(2, 0.55, 0.597, 0.4, 1),
        }),
        new(4, TamanoPapel.CuatroPorSeis, Orientacion.Vertical, new Hueco[]
        {
            new(0, 0.1, 0.06, 0.8, 0.75),
        }),
        new(5, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.05, 0.08, 0.9, 16.0 / 9),
        }),
        new(6, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.05, 0.1, 0.28, 2.0 / 3),
            new(1, 0.36, 0.1, 0.28, 2.0 / 3),
            new(2, 0.67, 0.1, 0.28, 2.0 / 3),
        }),
        new(7, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.05, 0.05, 0.43, 1.5),
            new(1, 0.05, 0.52, 0.43, 1.5),
            new(2, 0.52, 0.52, 0.43, 1.5),
        }),
        new(8, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.05, 0.05, 0.43, 1.5),
            new(1, 0.52, 0.05, 0.43, 1.5),
            new(2, 0.05, 0.52, 0.43, 1.5),
        }),
        new(9, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.42, 0.05, 0.53, 16.0 / 9),
            new(1, 0.05, 0.53, 0.28, 1),
            new(2, 0.36, 0.53, 0.28, 1),
            new(3, 0.67, 0.53, 0.28, 1),
        }),
        new(10, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.05, 0.07, 0.4, 1.5),
            new(1, 0.05, 0.53, 0.4, 1.5),
        }),
        new(11, TamanoPapel.CuatroPorSeis, Orientacion.Horizontal, new Hueco[]
        {
            new(0, 0.05, 0.08, 0.43, 4.0 / 3),
            new(1, 0.52, 0.08, 0.43, 4.0 / 3),
        }),
        new(12, TamanoPapel.CuatroYMedioPorOcho, Orientacion.Vertical, new Hueco[]
        {
            new(0, 0.1, 0.1083, 0.8, 4.0 / 3),
            new(1, 0.1, 0.5541, 0.8, 4.0 / 3),
        }),
    };

    /// <summary>Cada hueco mira así de ancho, y si la foto es de otra proporción se recorta por los lados o por arriba y abajo.</summary>
    private sealed record Hueco(int Captura, double X, double Y, double Ancho, double Proporcion);

    /// <summary>
    /// Numero feeds the id, so it has to be unique; Buscar takes the first match.
    /// </summary>
    private sealed record Definicion(int Numero, TamanoPapel Papel, Orientacion Orientacion, Hueco[] Huecos);
}
