using TorvoTec.Core.Idiomas;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

public sealed record FichaDelEvento(
    string Nombre,
    DateOnly Fecha,
    TimeOnly? Hora,
    CategoriaDeEvento? Categoria,
    string? Descripcion,
    string? CategoriaPersonalizada = null)
{
    /// <summary>Vuelca la ficha sobre el evento guardado. La categoría propia solo se
    /// guarda cuando la categoría es «Otro»: en los demás no significa nada, y dejarla
    /// ahí habría hecho que volviera a salir al reabrir la ficha.</summary>
    public void AplicarA(Evento evento)
    {
        evento.Fecha = Fecha;
        evento.Hora = Hora;
        evento.Categoria = Categoria;
        evento.Descripcion = string.IsNullOrWhiteSpace(Descripcion) ? null : Descripcion.Trim();
        evento.CategoriaPersonalizada = Categoria == CategoriaDeEvento.Otro && !string.IsNullOrWhiteSpace(CategoriaPersonalizada)
            ? CategoriaPersonalizada.Trim() : null;
    }
}

/// <summary>Cómo se guarda en JSON todo lo del núcleo: los enumerados por su nombre, para que no se
/// corrompa lo guardado si se reordenan.</summary>
public static class JsonTorvoTec
{
    public static JsonSerializerOptions Opciones { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serializar<T>(T valor) => JsonSerializer.Serialize(valor, Opciones);

    public static T? Deserializar<T>(string json) => JsonSerializer.Deserialize<T>(json, Opciones);

    /// <summary>Una copia completa, pasando por JSON.</summary>
    public static T Clonar<T>(T valor) => Deserializar<T>(Serializar(valor))!;
}
