using System.Text.Json.Serialization;

namespace TorvoTec.Core.Modelo;

/// <summary>Las tres pantallas que ve el invitado y los colores de la cabina.</summary>
public sealed class Pantallas
{
    public PantallaInicio Inicio { get; set; } = new();
    public PantallaCaptura Captura { get; set; } = new();
    public PantallaCompartir Compartir { get; set; } = new();
    public ColoresDeLaCabina Colores { get; set; } = new();
}

/// <summary>Los colores de la cabina, en hexadecimal.</summary>
public sealed class ColoresDeLaCabina
{
    public string Primario { get; set; } = "#CF3011";
    public string Secundario { get; set; } = "#FFFFFF";
    public string Fondo { get; set; } = "#000000";
    public string TextoDeBoton { get; set; } = "#FFFFFF";
}

/// <summary>Lo común de las pantallas: sus capas, su orientación y su aspecto.</summary>
public abstract class PantallaBase
{
    public List<Capa> Capas { get; set; } = [];
    public Orientacion Orientacion { get; set; } = Orientacion.Horizontal;
    /// <summary>«16:9», «4:3», «9:16» o «3:4».</summary>
    public string RelacionDeAspecto { get; set; } = "16:9";
}

/// <summary>La pantalla de espera, con los iconos de los modos.</summary>
public sealed class PantallaInicio : PantallaBase
{
    public bool MostrarTextoEnIconos { get; set; } = true;
    public bool MostrarIconosDeCabina { get; set; } = true;
}

/// <summary>La pantalla de la vista en vivo y la cuenta atrás.</summary>
public sealed class PantallaCaptura : PantallaBase
{
    public bool CapturaEnEspejo { get; set; } = true;
    /// <summary>0, 90, 180 o 270 grados.</summary>
    public int RotacionVistaEnVivo { get; set; }
    public bool PantallaFlashBlanca { get; set; } = true;
    public bool MostrarMiniaturas { get; set; } = true;
    public bool MostrarBotonCancelar { get; set; } = true;
    public string? ColorCuentaAtras { get; set; }
    /// <summary>La imagen que sale en el momento del disparo.</summary>
    public string? ImagenSayCheese { get; set; }
    /// <summary>«estirar», «ajustar» o, con cualquier otro, rellenar.</summary>
    public string AjusteSayCheese { get; set; } = "ajustar";
}

/// <summary>La pantalla del resultado, desde donde se imprime y se comparte.</summary>
public sealed class PantallaCompartir : PantallaBase
{
    public UbicacionIconosCompartir UbicacionIconos { get; set; } = UbicacionIconosCompartir.PanelLateral;
    /// <summary>Si la pantalla vuelve sola al inicio tras la espera.</summary>
    public bool EsperaActiva { get; set; } = true;
    public int SegundosDeEspera { get; set; } = 30;
    public bool MostrarEtiquetasDeTexto { get; set; } = true;
    public bool MostrarCodigoQr { get; set; } = true;
    public bool MostrarBotonListo { get; set; } = true;
    public bool MostrarBotonBorrarYRepetir { get; set; } = true;
    public bool MostrarFotosOriginales { get; set; }
    /// <summary>La versión del diseño con que se guardó la pantalla.</summary>
    public int VersionDelDiseno { get; set; }

    /// <summary>Los segundos de espera, dentro de lo que se admite (de 5 a 120).</summary>
    public int EsperaEfectiva() => Math.Clamp(SegundosDeEspera, 5, 120);
}

/// <summary>La pantalla verde: los fondos que se ponen detrás y cómo se quita el color del telón.</summary>
public sealed class PantallaVerde
{
    public bool Habilitado { get; set; }
    /// <summary>Los fondos; el primero es el que se usa.</summary>
    public List<string> Fondos { get; set; } = [];
    public AjusteDeImagen Encaje { get; set; } = AjusteDeImagen.Rellenar;
    /// <summary>Una imagen con transparencia que va encima de todo.</summary>
    public string? Superposicion { get; set; }
    /// <summary>Para la vista en vivo, sin el flash de la cámara.</summary>
    public AjustesDeCroma SinFlash { get; set; } = new();
    /// <summary>Para la foto, con el flash de la cámara.</summary>
    public AjustesDeCroma ConFlash { get; set; } = new();

    [JsonIgnore] public string? Fondo => Fondos.FirstOrDefault();
    [JsonIgnore] public bool Configurado => Habilitado && Fondo is not null;
    [JsonIgnore] public bool FaltaElFondo => Habilitado && Fondo is null;
    [JsonIgnore] public AjustesDeCroma Ajustes => ConFlash;
    [JsonIgnore] public AjustesDeCroma AjustesDeLaVistaPrevia => SinFlash;
    [JsonIgnore] public string? ColorObjetivoHex => Ajustes.ColorDelTelon;
}

/// <summary>El color del telón y cuánto se aparta de él lo que se quita.</summary>
public sealed class AjustesDeCroma
{
    public string ColorDelTelon { get; set; } = "#00B140";
    /// <summary>De 0 a 100.</summary>
    public int Tolerancia { get; set; } = 40;

    public static AjustesDeCroma Copia(AjustesDeCroma ajustes) => new() { ColorDelTelon = ajustes.ColorDelTelon, Tolerancia = ajustes.Tolerancia };
}
