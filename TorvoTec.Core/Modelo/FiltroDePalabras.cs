using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace TorvoTec.Core.Modelo;

/// <summary>
///     Criba de insultos para los textos que se teclean.
///     <para>
///         Mira cada palabra por separado y, para las raíces largas, también el texto
///         entero sin espacios, aguantando los huecos que pone quien intenta esquivarla.
///     </para>
/// </summary>
public static class FiltroDePalabras
{
    private static readonly string[] Raices =
    [
        "gilipoll", "cabron", "maricon", "polla", "cono de tu", "follar", "follad", "mamon", "zorra",
        "hijoputa", "hijodeputa", "hdp", "pendej", "chingad", "culer", "pajer", "mierd", "subnormal",
        "retrasad", "imbecil", "idiota", "capullo", "malparid", "gonorrea", "hijueputa", "cagon",
        "cojon", "putad", "putit", "fuck", "shit", "bitch", "cunt", "pussy", "whore", "slut", "bastard",
        "asshole", "motherf", "nigg", "fagg", "retard", "wank", "twat", "caralh", "buceta", "fodas",
        "foder", "fodid", "merda", "cuzao", "otario", "piroc", "cazz", "stronz", "vaffancul", "troia",
        "puttan", "minchi", "coglion", "putain", "merde", "connard", "connass", "salope", "encul",
        "batard", "scheiss", "arschloch", "fotze", "hurens", "wichser", "fick", "kurw", "chuj",
        "pierdol", "jeb", "pizd", "skurwy"
    ];

    /// <summary>
    ///     Coincidencias tal cual, para palabras cortas que como raíz por prefijo se
    ///     comerían medio idioma.
    /// </summary>
    private static readonly HashSet<string> ExactasProhibidas =
    [
        "culo", "pene", "teta", "tetas", "puto", "puta", "putos", "putas", "nazi", "ass", "tits",
        "sex", "porn", "porno", "cono", "fag", "pute", "con", "cul", "dick", "cock", "verga", "vergas",
        "culero", "culera", "viado", "figa", "nique", "niquer"
    ];

    /// <summary>
    ///     Palabras que solo cuentan cuando son todo el texto: «con» suelto es un insulto,
    ///     pero dentro de una frase es corriente.
    /// </summary>
    private static readonly HashSet<string> SoloSolas = ["con", "cul", "cono"];

    /// <summary>A partir de seis letras la raíz se busca también en el texto sin espacios.</summary>
    private const int LargoParaMirarJunto = 6;

    public static bool Contiene(string? texto)
    {
        // Empty or whitespace-only text never counts as offensive.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        var palabras = Normalizar(texto).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A lone "con", "cul" or "cono" is rejected here. Inside a phrase, the same words are let
        // through.
        if (palabras.Length == 1 && SoloSolas.Contains(palabras[0]))
        {
            return true;
        }

        var junto = string.Join(' ', palabras);

        foreach (var palabra in palabras)
        {
            // SoloSolas words are skipped here because they only count when they are the whole
            // text, which was checked above.
            if (ExactasProhibidas.Contains(palabra) && !SoloSolas.Contains(palabra))
            {
                return true;
            }

            foreach (var raiz in Raices)
            {
                // Roots with a space cannot match a single word, because the split has already
                // removed all spaces. They are only checked against the whole phrase below.
                if (!raiz.Contains(' ') && palabra.StartsWith(raiz, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        // Lo que se teclea se mira también sin los espacios, por si se ponen para esquivar
        // la criba. Una raíz de varias palabras se busca en la frase entera.
        var sinEspacios = junto.Replace(" ", string.Empty);
        // Roots shorter than six letters are only matched as word prefixes, because inside the
        // joined text they would hit ordinary phrases. At six letters or more, "f o l l a r" joins
        // up into "follar" and is caught.
        return Raices.Any(raiz => raiz.Contains(' ')
            ? junto.Contains(raiz, StringComparison.Ordinal)
            : raiz.Length >= LargoParaMirarJunto && sinEspacios.Contains(raiz, StringComparison.Ordinal));
    }

    /// <summary>
    ///     Pasa el texto a minúsculas y sin acentos, cambia los números y símbolos que
    ///     imitan letras por esas letras y deja todo lo demás como espacios.
    /// </summary>
    public static string Normalizar(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        // Lowercasing happens first, then the decomposition to FormD, so accented letters split
        // into a base letter and a mark. The mark is then dropped, which turns "á" into "a".
        foreach (var c in texto.ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Example: "p0ll4" becomes "polla". Punctuation becomes a space, so "hola,amigo"
            // splits into two words.
            sb.Append(c switch
            {
                '0' => 'o',
                '1' => 'i',
                '3' => 'e',
                '4' => 'a',
                '5' => 's',
                '7' => 't',
                '@' => 'a',
                '$' => 's',
                '€' => 'e',
                _ => char.IsLetter(c) ? c : ' '
            });
        }

        // Tres o más letras iguales seguidas se quedan en una; dos se dejan, que las
        // llevan palabras corrientes.
        var recorrido = sb.ToString();
        var comprimido = new StringBuilder(recorrido.Length);
        for (var i = 0; i < recorrido.Length;)
        {
            var j = i;
            while (j < recorrido.Length && recorrido[j] == recorrido[i])
            {
                j++;
            }

            // Example: "mierrrda" becomes "mierda", while a double letter such as "cc" stays as it
            // is. Runs of three or more spaces also shrink to one.
            comprimido.Append(recorrido[i], j - i >= 3 ? 1 : j - i);
            i = j;
        }

        return comprimido.ToString().Replace("ñ", "n");
    }
}
