using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>
/// Lo común de todo lo que va encima de una plantilla o de una pantalla: su sitio, su medida y su giro.
/// Se guarda en JSON con el tipo de capa, para que cada una vuelva como lo que era.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$tipo")]
[JsonDerivedType(typeof(CapaFoto), "foto")]
[JsonDerivedType(typeof(CapaImagen), "imagen")]
[JsonDerivedType(typeof(CapaTexto), "texto")]
[JsonDerivedType(typeof(CapaFigura), "figura")]
[JsonDerivedType(typeof(CapaCodigoQr), "qr")]
[JsonDerivedType(typeof(CapaDatoSesion), "dato")]
[JsonDerivedType(typeof(CapaIconoDeModo), "modo")]
[JsonDerivedType(typeof(CapaBotonDeCabina), "boton")]
[JsonDerivedType(typeof(CapaBotonDeCompartir), "compartir")]
[JsonDerivedType(typeof(CapaBotonDeGaleria), "galeria")]
public abstract class Capa
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Nombre { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Ancho { get; set; }
    public double Alto { get; set; }
    public double RotacionGrados { get; set; }
    public bool Visible { get; set; } = true;
    /// <summary>En el editor no se mueve ni se cambia de tamaño.</summary>
    public bool Bloqueada { get; set; }
}
