using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TorvoTec.Cuenta;

/// <summary>
/// Todo lo que el cliente de cuenta necesita para hablar con el servidor.
/// <see cref="ManejadorHttp"/> permite sustituir el transporte, por ejemplo
/// en las pruebas.
/// </summary>
public sealed class OpcionesDeCuenta
{
    /// <summary>
    /// Dónde guarda este lado su estado.
    /// </summary>
    public string? CarpetaDeDatos { get; init; }

    /// <summary>Manejador HTTP por el que se alcanza el servidor. En producción, el predeterminado.</summary>
    public HttpMessageHandler? ManejadorHttp { get; init; }

    /// <summary>Dirección del servidor. La de producción si no se indica.</summary>
    public Uri? DireccionDelServidor { get; init; }

    /// <summary>
    /// La clave pública de RevenueCat. La de producción si no se indica.
    /// </summary>
    public string? TokenDeRevenueCat { get; init; }

    /// <summary><c>true</c> fuerza el API de pruebas de RevenueCat; <c>false</c>, lo desactiva; <c>null</c>, lo decide el cliente.</summary>
    public bool? RevenueCatDePruebas { get; init; }

    /// <summary>
    /// Reloj, por si las pruebas necesitan avanzarlo sin esperar.
    /// </summary>
    public Func<DateTimeOffset>? Reloj { get; init; }

    /// <summary>
    /// Si en este momento hay conexión a Internet.
    /// </summary>
    public Func<bool>? HayRed { get; init; }

    /// <summary>
    /// Espera entre reintentos. Las pruebas pueden inyectarla para saltarse la espera.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task>? EsperaDeLosReintentos { get; init; }
}
