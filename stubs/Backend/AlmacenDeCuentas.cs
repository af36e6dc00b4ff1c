// Stand-in del servidor de cuentas e IA de TorvoTec: un servicio de alta, inicio de sesión y cobro que
// no se reconstruye. Guarda en memoria los usuarios, sus tokens, los códigos de recuperación, los regalos
// de tiempo, los estilos propios y el saldo de monedas. La licencia responde siempre «no activa»; el
// saldo empieza en 0 y las ediciones con IA se rechazan por falta de monedas, como en el servicio real.
// Sólo una prueba que tenga este almacén en su proceso puede dar monedas, pruebas gratis o un regalo de
// bienvenida (DarMonedas, PonerPruebasGratis, RegaloDeBienvenida): ninguna ruta HTTP lo hace.
using System.Security.Cryptography;
using System.Text;

namespace TorvoTec.Stubs.Backend;

public sealed class AlmacenDeCuentas
{
    internal const string ProductoDeLicencia = "torvotec_windows";
    private static readonly TimeSpan VidaDelCodigo = TimeSpan.FromMinutes(15);

    internal readonly object Cerrojo = new();
    private readonly Dictionary<string, Usuario> porCorreo = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Usuario Usuario, DateTimeOffset Caduca)> accesos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Usuario Usuario, string Acceso)> renovaciones = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Correo, DateTimeOffset Caduca)> codigos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> distribuidores = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RegaloDeTiempo> regalos = new(StringComparer.OrdinalIgnoreCase);
    private int ultimoId;

    /// <summary>Productos de IA: precio en monedas y pruebas gratis por usuario (ninguna salvo que una prueba las ponga).</summary>
    internal Dictionary<string, Producto> Productos { get; } = new(StringComparer.Ordinal)
    {
        ["ai_photo_style"] = new(2),
        ["ai_photo_background"] = new(1),
        ["ai_photo_custom"] = new(3),
        ["ai_torvotec_stickers"] = new(4),
        ["ai_torvotec_caricature"] = new(5),
    };

    /// <summary>Cuánto vale un token de acceso.</summary>
    public TimeSpan VidaDelAcceso { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Las monedas del regalo de bienvenida: 0 salvo que una prueba lo cambie.</summary>
    public int RegaloDeBienvenida { get; set; }

    public void DarMonedas(string correo, int monedas)
    {
        lock (Cerrojo) porCorreo[correo].Monedas += monedas;
    }

    public int Saldo(string correo)
    {
        lock (Cerrojo) return porCorreo[correo].Monedas;
    }

    public void PonerPruebasGratis(string producto, int pruebas)
    {
        lock (Cerrojo) Productos[producto].PruebasGratis = pruebas;
    }

    /// <summary>Un código de distribuidor que el alta acepta y el descuento que da en la pasarela.</summary>
    public void AnadirDistribuidor(string codigo, string? codigoDeDescuento = null)
    {
        lock (Cerrojo) distribuidores[codigo] = codigoDeDescuento;
    }

    public void AnadirRegaloDeTiempo(string codigo, bool anulado = false)
    {
        lock (Cerrojo) regalos[codigo] = new RegaloDeTiempo { Anulado = anulado };
    }

    /// <summary>El último código de recuperación enviado a ese correo (el «correo» del stand-in es la consola).</summary>
    public string? CodigoDeRecuperacion(string correo)
    {
        lock (Cerrojo) return codigos.LastOrDefault(c => string.Equals(c.Value.Correo, correo, StringComparison.OrdinalIgnoreCase)).Key;
    }

    internal bool ExisteDistribuidor(string codigo) => distribuidores.ContainsKey(codigo);

    internal string? DescuentoDe(Usuario usuario)
        => usuario.Distribuidor is { } codigo ? distribuidores.GetValueOrDefault(codigo) : null;

    internal RegaloDeTiempo? Regalo(string codigo) => regalos.GetValueOrDefault(codigo);

    internal Usuario? PorCorreo(string correo) => porCorreo.GetValueOrDefault(correo.Trim());

    internal Usuario Registrar(string nombre, string apellidos, string correo, string telefono, string contrasena, string? distribuidor)
    {
        var usuario = new Usuario(
            "u" + (++ultimoId).ToString(System.Globalization.CultureInfo.InvariantCulture), nombre, apellidos, correo.Trim(), telefono, distribuidor);
        usuario.PonerContrasena(contrasena);
        porCorreo[usuario.Correo] = usuario;
        return usuario;
    }

    /// <summary>Tokens nuevos: el de acceso dice de quién es (sub) y caduca; el de renovación vale una vez.</summary>
    internal (string Acceso, string Renovacion, int SegundosDeVida) AbrirSesion(Usuario usuario)
    {
        string cabecera = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}");
        string datos = Base64Url("{\"sub\":\"" + usuario.Id + "\"}");
        string acceso = cabecera + "." + datos + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        string renovacion = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        accesos[acceso] = (usuario, DateTimeOffset.UtcNow + VidaDelAcceso);
        renovaciones[renovacion] = (usuario, acceso);
        return (acceso, renovacion, (int)VidaDelAcceso.TotalSeconds);
    }

    /// <summary>Cambia el token de renovación por otro par: el acceso viejo deja de valer.</summary>
    internal (Usuario Usuario, string Acceso, string Renovacion, int SegundosDeVida)? Renovar(string? renovacion)
    {
        if (renovacion is null || !renovaciones.Remove(renovacion, out var viejo))
            return null;
        accesos.Remove(viejo.Acceso);
        var nuevo = AbrirSesion(viejo.Usuario);
        return (viejo.Usuario, nuevo.Acceso, nuevo.Renovacion, nuevo.SegundosDeVida);
    }

    internal Usuario? DelToken(string? acceso)
        => acceso is not null && accesos.TryGetValue(acceso, out var sesion) && sesion.Caduca > DateTimeOffset.UtcNow
            ? sesion.Usuario
            : null;

    /// <summary>Cierra la sesión de ese token de acceso o, sin él, todas las del usuario.</summary>
    internal void CerrarSesiones(Usuario usuario, string? soloEste = null)
    {
        foreach (string token in accesos.Where(a => a.Value.Usuario == usuario && (soloEste is null || a.Key == soloEste)).Select(a => a.Key).ToList())
            accesos.Remove(token);
        foreach (string token in renovaciones.Where(r => r.Value.Usuario == usuario && (soloEste is null || r.Value.Acceso == soloEste)).Select(r => r.Key).ToList())
            renovaciones.Remove(token);
    }

    /// <summary>Un código de 6 cifras; null si ese correo ya ha pedido 3 en la última vida de un código.</summary>
    internal string? NuevoCodigo(string correo)
    {
        DateTimeOffset ahora = DateTimeOffset.UtcNow;
        foreach (string viejo in codigos.Where(c => c.Value.Caduca < ahora).Select(c => c.Key).ToList())
            codigos.Remove(viejo);
        if (codigos.Count(c => string.Equals(c.Value.Correo, correo, StringComparison.OrdinalIgnoreCase)) >= 3)
            return null;
        string codigo;
        do codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        while (codigos.ContainsKey(codigo));
        codigos[codigo] = (correo, ahora + VidaDelCodigo);
        return codigo;
    }

    internal string? CorreoDelCodigo(string? codigo)
        => codigo is not null && codigos.TryGetValue(codigo.Trim(), out var c) && c.Caduca > DateTimeOffset.UtcNow ? c.Correo : null;

    internal void GastarCodigo(string codigo) => codigos.Remove(codigo.Trim());

    private static string Base64Url(string texto)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

internal sealed class Usuario(string id, string nombre, string apellidos, string correo, string telefono, string? distribuidor)
{
    private byte[] sal = [];
    private byte[] huella = [];

    public string Id { get; } = id;
    public string Nombre { get; } = nombre;
    public string Apellidos { get; } = apellidos;
    public string Correo { get; } = correo;
    public string Telefono { get; } = telefono;
    public string? Distribuidor { get; } = distribuidor;
    public int Monedas { get; set; }
    public bool RegaloReclamado { get; set; }
    public int CanjesFallidos { get; set; }
    public Dictionary<string, int> PruebasUsadas { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Base64, string? Tipo)> Ediciones { get; } = new(StringComparer.Ordinal);
    public List<EstiloPropio> Estilos { get; } = [];
    public List<long> Eventos { get; } = [];

    public void PonerContrasena(string contrasena)
    {
        sal = RandomNumberGenerator.GetBytes(16);
        huella = Rfc2898DeriveBytes.Pbkdf2(contrasena, sal, 100_000, HashAlgorithmName.SHA256, 32);
    }

    public bool EsSuContrasena(string contrasena)
        => CryptographicOperations.FixedTimeEquals(huella, Rfc2898DeriveBytes.Pbkdf2(contrasena, sal, 100_000, HashAlgorithmName.SHA256, 32));
}

internal sealed class Producto(int precio)
{
    public int Precio { get; } = precio;
    public int PruebasGratis { get; set; }
}

internal sealed class RegaloDeTiempo
{
    public bool Anulado { get; init; }
    public string? CanjeadoPor { get; set; }
}

internal sealed record EstiloPropio(string Id, long EventId, string Name, string Prompt);
