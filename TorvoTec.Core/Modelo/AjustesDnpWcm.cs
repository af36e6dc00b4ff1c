/*
 * Holds the connection and paper settings for a printer reached through a server, plus the server
 * key fingerprint. The paper helpers turn the requested and loaded sizes into display names, using
 * a recognised size name where one is found. Copia gives an independent copy for editing, and
 * Configurada tells whether enough is filled in to try connecting.
 */
using System.Text.Json.Serialization;
using System.Linq;
using System.Collections.Generic;

namespace TorvoTec.Core.Modelo;

public sealed class AjustesDnpWcm
{
    public string Nombre { get; set; }
    public string Servidor { get; set; }
    /// <summary>
    /// The requested Formato always comes first, then the loaded sizes in order. Empty names are
    /// dropped and case-insensitive duplicates keep only their first appearance.
    /// </summary>
    public IReadOnlyList<string> Papeles()
    {
        var crudos = new List<string> { NombreDelPapel(Formato) };
        crudos.AddRange(FormatosCargados.Select(NombreDelPapel));
        var reconocidos = new List<string>();
        reconocidos.AddRange(crudos.Where(f => f.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase));
        return reconocidos.AsReadOnly();
    }
    /// <summary>Huella de la clave del servidor.</summary>
    public string HuellaDelServidor { get; set; }
    /// <summary>
    /// FormatosCargados is copied into a new list, so editing the copy's list leaves this
    /// instance's list untouched.
    /// </summary>
    public AjustesDnpWcm Copia()
    {
        return new AjustesDnpWcm
        {
            Nombre = Nombre,
            Servidor = Servidor,
            Puerto = Puerto,
            Usuario = Usuario,
            ContrasenaCifrada = ContrasenaCifrada,
            Modelo = Modelo,
            Formato = Formato,
            FormatosCargados = FormatosCargados.ToList(),
            HuellaDelServidor = HuellaDelServidor
        };
    }
    /// <summary>
    /// A recognised size other than A4 or Carta gives its parsed name. Anything else gives the
    /// trimmed original text, or empty when the text is null.
    /// </summary>
    internal static string NombreDelPapel(string texto)
    {
        var medida = MedidaDePapel.Parsear(texto)?.Nombre;
        if (medida is not null and ("A4" or "Carta"))
        {
            medida = null;
        }
        return medida ?? (texto ?? string.Empty).Trim();
    }
    public string Usuario { get; set; }
    public string ContrasenaCifrada { get; set; }
    public int Puerto { get; set; } = 22;
    /// <summary>A qué equipo se le habla: el nombre con el que aparece en la impresora.</summary>
    public string Modelo { get; set; } = "QW410";
    /// <summary>Tamaño de papel que se le pide al equipo.</summary>
    public string Formato { get; set; } = "4x6";
    /// <summary>Tamaños de papel que el equipo tiene cargados.</summary>
    public List<string> FormatosCargados { get; set; } = [];


    /// <summary>
    /// Only Servidor, Usuario, Modelo and a port from 1 to 65535 are checked; the password and
    /// paper format are not.
    /// </summary>
    public bool Configurada => !string.IsNullOrWhiteSpace(Servidor)
        && !string.IsNullOrWhiteSpace(Usuario)
        && !string.IsNullOrWhiteSpace(Modelo)
        && Puerto is > 0 and <= 65535;
}
