/*
 * Validation and display rules for events: checks on form fields and thumbnail files, an effective
 * date for sorting and filtering, and localised category names. The validators return the first
 * failing message, or null when everything passes.
 */
using TorvoTec.Core.Idiomas;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoTec.Core.Modelo;

public static class ReglasDelEvento
{
    public const int LargoMaximoDelNombre = 60;
    public const int LargoMaximoDeLaDescripcion = 300;
    public static readonly IReadOnlyList<string> ExtensionesDeMiniatura =
        [".jpg", ".jpeg", ".png", ".webp", ".bmp"];
    public const long TamanoMaximoDeLaMiniatura = 10 * 1024 * 1024;
    /// <summary>
    /// The checks run in a fixed order, so only the first problem is reported: empty name, name too
    /// long, name without a letter or digit, missing date, then description too long.
    /// </summary>
    public static string? Validar(string nombre, DateOnly? fecha, string? descripcion)
    {
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return TextosDelNucleo.T("Nuc_Evento_Val_Nombre");
        }
        // The length is measured after trimming, so leading and trailing spaces do not count
        // toward the 60 characters.
        if (nombre.Trim().Length > LargoMaximoDelNombre)
        {
            return TextosDelNucleo.T("Nuc_Evento_Val_NombreLargo", LargoMaximoDelNombre);
        }
        // «1+0-0=1» o «?!:|» son caracteres válidos y forman una carpeta, pero no dicen
        // nada de un evento: hace falta al menos una letra o un número.
        if (!nombre.Any(char.IsLetterOrDigit))
        {
            return TextosDelNucleo.T("Nuc_Evento_Val_NombreSinLetras");
        }
        if (fecha is null)
        {
            return TextosDelNucleo.T("Nuc_Evento_Val_Fecha");
        }
        // A null description counts as length zero and passes.
        return (descripcion?.Trim().Length ?? 0) > LargoMaximoDeLaDescripcion
            ? TextosDelNucleo.T("Nuc_Evento_Val_DescripcionLarga", LargoMaximoDeLaDescripcion) : null;
    }
    /// <summary>
    /// The extension must include the leading dot and is compared in lower case, so ".JPG" passes
    /// but "jpg" does not.
    /// </summary>
    public static string? ValidarMiniatura(string extension, long bytes)
    {
        if (!ExtensionesDeMiniatura.Contains(extension.ToLowerInvariant()))
        {
            return TextosDelNucleo.T("Nuc_Evento_Val_MiniaturaTipo");
        }
        // The limit is 10 × 1024 × 1024 = 10485760 bytes; a file of exactly that size is accepted.
        if (bytes > TamanoMaximoDeLaMiniatura)
        {
            return TextosDelNucleo.T("Nuc_Evento_Val_MiniaturaPeso");
        }
        return null;
    }
    /// <summary>Un evento sin fecha se ordena por el día en que se creó.</summary>
    public static DateOnly FechaEfectiva(Evento evento)
    {
        // Uses the local calendar day of the creation timestamp.
        return evento.Fecha ?? DateOnly.FromDateTime(evento.FechaDeCreacion.LocalDateTime);
    }
    /// <summary>
    /// An event dated today counts as upcoming. The session count only matters for the with-photos
    /// and without-photos filters, and any other filter lets every event through.
    /// </summary>
    public static bool Cumple(Evento evento, FiltroDeEventos filtro, int sesiones, DateOnly hoy)
    {
        return filtro switch
        {
            FiltroDeEventos.Proximos => FechaEfectiva(evento) >= hoy,
            FiltroDeEventos.Pasados => FechaEfectiva(evento) < hoy,
            FiltroDeEventos.ConFotos => sesiones > 0,
            FiltroDeEventos.SinFotos => sesiones == 0,
            _ => true
        };
    }
    /// <summary>
    /// Any category not listed here, including Otro, gets the Otro text.
    /// </summary>
    public static string Nombre(CategoriaDeEvento categoria)
    {
        return categoria switch
        {
            CategoriaDeEvento.Boda => TextosDelNucleo.T("Nuc_Evento_Cat_Boda"),
            CategoriaDeEvento.Cumpleanos => TextosDelNucleo.T("Nuc_Evento_Cat_Cumpleanos"),
            CategoriaDeEvento.Bautizo => TextosDelNucleo.T("Nuc_Evento_Cat_Bautizo"),
            CategoriaDeEvento.Empresa => TextosDelNucleo.T("Nuc_Evento_Cat_Empresa"),
            CategoriaDeEvento.Infantil => TextosDelNucleo.T("Nuc_Evento_Cat_Infantil"),
            _ => TextosDelNucleo.T("Nuc_Evento_Cat_Otro")
        };
    }

    /// <summary>
    /// Returns null when the event has no category, so callers can leave the category out entirely.
    /// </summary>
    public static string? NombreMostrado(Evento evento)
    {
        if (evento.Categoria is not { } categoria)
        {
            return null;
        }

        // «Otro» es la única categoría en la que uno escribe el nombre; si lo deja en
        // blanco se muestra la propia «Otro».
        if (categoria == CategoriaDeEvento.Otro && !string.IsNullOrWhiteSpace(evento.CategoriaPersonalizada))
        {
            return evento.CategoriaPersonalizada.Trim();
        }
        return Nombre(categoria);
    }
}
