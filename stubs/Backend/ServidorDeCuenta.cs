// Stand-in del servidor de cuentas e IA de TorvoTec: las rutas que llama TorvoTec.Cuenta (ValvinorApiClient),
// con las formas JSON que leen sus servicios, sobre el almacén en memoria (ver AlmacenDeCuentas.cs).
using System.Globalization;
using System.Net.Mail;
using System.Text.Json;

namespace TorvoTec.Stubs.Backend;

public static class ServidorDeCuenta
{
    private const string DireccionPorDefecto = "http://127.0.0.1:5080";

    private static readonly (string Id, string Type, string Category, string Name)[] Presets =
    [
        ("superheroe", "style", "character", "Superhéroe"),
        ("astronauta", "style", "profession", "Astronauta"),
        ("oleo", "style", "artistic", "Óleo"),
        ("playa", "background", "background", "Playa"),
        ("ciudad-de-noche", "background", "background", "Ciudad de noche"),
    ];

    private static readonly object Planes = new
    {
        offering = AlmacenDeCuentas.ProductoDeLicencia,
        plans = new object[]
        {
            new { id = "pro_monthly", packageId = "$rc_monthly", isDefault = false, prices = new object[]
            {
                new { amount = 1999, currency = "USD", interval = "month" }, new { amount = 1899, currency = "EUR", interval = "month" },
            } },
            new { id = "pro_annual", packageId = "$rc_annual", isDefault = true, prices = new object[]
            {
                new { amount = 14999, currency = "USD", interval = "year" }, new { amount = 13999, currency = "EUR", interval = "year" },
            } },
        },
    };

    private static readonly object[] PacksDeMonedas =
    [
        new { coins = 100, stripeProductId = "prod_monedas_100", name = "100 monedas", paymentLink = "https://pagos.invalid/monedas-100",
            prices = new object[] { new { currency = "eur", amount = 900 }, new { currency = "usd", amount = 990 } } },
        new { coins = 500, stripeProductId = "prod_monedas_500", name = "500 monedas", paymentLink = "https://pagos.invalid/monedas-500",
            prices = new object[] { new { currency = "eur", amount = 3900 }, new { currency = "usd", amount = 4290 } } },
    ];

    private static readonly (string Ruta, string Producto)[] Ediciones =
    [
        ("/snap/ai-photo/style", "ai_photo_style"),
        ("/snap/ai-photo/background", "ai_photo_background"),
        ("/snap/ai-photo/custom", "ai_photo_custom"),
        ("/snap/torvotec-ai/stickers", "ai_torvotec_stickers"),
        ("/snap/torvotec-ai/caricature", "ai_torvotec_caricature"),
    ];

    /// <summary>La aplicación con sus rutas, sin arrancar. Sin --urls escucha en http://127.0.0.1:5080.</summary>
    public static WebApplication Crear(string[] args, AlmacenDeCuentas? almacen = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DireccionPorDefecto);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        WebApplication app = builder.Build();
        Mapear(app, almacen ?? new AlmacenDeCuentas());
        return app;
    }

    private static void Mapear(WebApplication app, AlmacenDeCuentas almacen)
    {
        void ConSesion(string metodo, string ruta, Func<HttpContext, Usuario, Task<IResult>> manejador)
            => app.MapMethods(ruta, [metodo], async (HttpContext c) =>
            {
                Usuario? usuario;
                lock (almacen.Cerrojo) usuario = almacen.DelToken(Bearer(c));
                return usuario is null ? Error(401, "UNAUTHORIZED", "Sesión no válida o caducada.") : await manejador(c, usuario);
            });

        void Sincrono(string metodo, string ruta, Func<HttpContext, Usuario, JsonElement, IResult> manejador)
            => ConSesion(metodo, ruta, async (c, usuario) =>
            {
                JsonElement datos = await Leer(c.Request);
                lock (almacen.Cerrojo) return manejador(c, usuario, datos);
            });

        // Alta, inicio y cierre de sesión, recuperación de contraseña.
        app.MapPost("/snap/register", async (HttpContext c) =>
        {
            JsonElement d = await Leer(c.Request);
            string? nombre = Texto(d, "firstName"), correo = Texto(d, "email"), telefono = Texto(d, "phoneNumber");
            string? clave = Texto(d, "password"), distribuidor = Texto(d, "distributorCode");
            if (string.IsNullOrWhiteSpace(nombre) || string.IsNullOrWhiteSpace(telefono) || !EsCorreo(correo) || clave is not { Length: >= 6 })
                return Error(400, "INVALID_REGISTRATION", "Faltan datos o la contraseña tiene menos de 6 caracteres.");
            lock (almacen.Cerrojo)
            {
                if (almacen.PorCorreo(correo!) is not null)
                    return Error(409, "EMAIL_ALREADY_EXISTS", "Ese correo ya tiene cuenta.");
                if (!string.IsNullOrWhiteSpace(distribuidor) && !almacen.ExisteDistribuidor(distribuidor))
                    return Error(400, "INVALID_DISTRIBUTOR_CODE", "distributorCode no es válido.");
                Usuario nuevo = almacen.Registrar(nombre, Texto(d, "lastName") ?? "", correo!, telefono, clave,
                    string.IsNullOrWhiteSpace(distribuidor) ? null : distribuidor);
                return Results.Json(new { id = nuevo.Id, email = nuevo.Correo }, statusCode: 201);
            }
        });

        app.MapPost("/snap/login", async (HttpContext c) =>
        {
            JsonElement d = await Leer(c.Request);
            string? correo = Texto(d, "email"), clave = Texto(d, "password");
            lock (almacen.Cerrojo)
            {
                Usuario? usuario = correo is null ? null : almacen.PorCorreo(correo);
                if (usuario is null || clave is null || !usuario.EsSuContrasena(clave))
                    return Error(401, "INVALID_CREDENTIALS", "Correo o contraseña incorrectos.");
                var s = almacen.AbrirSesion(usuario);
                return Results.Json(new
                {
                    token = s.Acceso, refreshToken = s.Renovacion, expiresIn = s.SegundosDeVida,
                    id = usuario.Id, name = NombreDe(usuario), email = usuario.Correo, role = 0,
                });
            }
        });

        app.MapPost("/snap/login/refresh", async (HttpContext c) =>
        {
            JsonElement d = await Leer(c.Request);
            lock (almacen.Cerrojo)
            {
                var s = almacen.Renovar(Texto(d, "refreshToken"));
                return s is not { } nuevo
                    ? Error(401, "INVALID_REFRESH_TOKEN", "Token de renovación no válido.")
                    : Results.Json(new { token = nuevo.Acceso, refreshToken = nuevo.Renovacion, expiresIn = nuevo.SegundosDeVida, id = nuevo.Usuario.Id });
            }
        });

        Sincrono("POST", "/snap/login/logout", (c, usuario, _) =>
        {
            almacen.CerrarSesiones(usuario, Bearer(c));
            return Results.NoContent();
        });

        app.MapPost("/snap/login/password/forgot", async (HttpContext c) =>
        {
            string? correo = Texto(await Leer(c.Request), "email");
            if (!EsCorreo(correo))
                return Error(400, "INVALID_EMAIL", "Correo no válido.");
            lock (almacen.Cerrojo)
            {
                if (almacen.PorCorreo(correo!) is not { } usuario)
                    return Error(400, "USER_NOT_FOUND", "No hay cuenta con ese correo.");
                if (almacen.NuevoCodigo(usuario.Correo) is not { } codigo)
                    return Error(429, "RESET_RATE_LIMIT", "Demasiadas solicitudes.");
                // El stand-in no envía correos: el código sale por la consola.
                Console.WriteLine($"[backend] Código de recuperación para {usuario.Correo}: {codigo}");
                return Results.Json(new { sent = true });
            }
        });

        app.MapPost("/snap/login/password/verify", async (HttpContext c) =>
        {
            string? codigo = Texto(await Leer(c.Request), "code");
            lock (almacen.Cerrojo)
                return almacen.CorreoDelCodigo(codigo) is { } correo
                    ? Results.Json(new { email = correo })
                    : Error(400, "INVALID_CODE", "Código no válido o caducado.");
        });

        app.MapPost("/snap/login/password/reset", async (HttpContext c) =>
        {
            JsonElement d = await Leer(c.Request);
            string? codigo = Texto(d, "code"), clave = Texto(d, "newPassword");
            lock (almacen.Cerrojo)
            {
                if (almacen.CorreoDelCodigo(codigo) is not { } correo || almacen.PorCorreo(correo) is not { } usuario)
                    return Error(400, "INVALID_CODE", "Código no válido o caducado.");
                if (clave is not { Length: >= 6 })
                    return Error(400, "INVALID_PASSWORD", "La contraseña tiene menos de 6 caracteres.");
                usuario.PonerContrasena(clave);
                almacen.GastarCodigo(codigo!);
                almacen.CerrarSesiones(usuario);
                return Results.Json(new { reset = true });
            }
        });

        // Perfil, licencia, planes, descuento y regalos de tiempo.
        Sincrono("GET", "/snap/users/me", (_, u, _) => Results.Json(new
        {
            id = u.Id, email = u.Correo, name = NombreDe(u), firstName = u.Nombre, lastName = u.Apellidos,
            phoneNumber = u.Telefono, role = 0, planId = "free", status = "free",
        }));

        Sincrono("GET", "/snap/subscriptions/me", (_, _, _) => Results.Json(new { planId = "free", status = "free" }));

        // La licencia nunca está activa en el stand-in.
        Sincrono("GET", "/account/subscription", (_, _, _) => Results.Json(new
        {
            product = AlmacenDeCuentas.ProductoDeLicencia, active = false, status = "inactive", expiresAt = (string?)null,
            revalidateAfter = DateTimeOffset.UtcNow.AddHours(6).ToString("O", CultureInfo.InvariantCulture),
        }));

        app.MapGet("/snap/subscriptions/plans/{oferta}", (string oferta)
            => oferta == AlmacenDeCuentas.ProductoDeLicencia ? Results.Json(Planes) : Error(404, "OFFERING_NOT_FOUND", "No existe esa oferta."));

        Sincrono("GET", "/snap/subscriptions/me/distributor-discount", (_, u, _) =>
            Results.Json(new { discount = almacen.DescuentoDe(u) is { } codigo ? new { discountCode = codigo } : null }));

        Sincrono("POST", "/snap/time-gifts/redeem", (_, u, d) =>
        {
            if (u.CanjesFallidos >= 5)
                return Error(429, "TOO_MANY_ATTEMPTS", "Demasiados intentos.");
            RegaloDeTiempo? regalo = Texto(d, "code") is { } codigo ? almacen.Regalo(codigo.Trim()) : null;
            if (regalo is null)
            {
                u.CanjesFallidos++;
                return Error(404, "TIME_GIFT_NOT_FOUND", "Ese código no existe.");
            }
            if (regalo.Anulado)
                return Error(409, "TIME_GIFT_REVOKED", "Ese código ya no es válido.");
            if (regalo.CanjeadoPor is { } otro && otro != u.Id)
                return Error(409, "TIME_GIFT_ALREADY_REDEEMED", "Ese código ya está canjeado.");
            bool yaCanjeado = regalo.CanjeadoPor is not null;
            regalo.CanjeadoPor = u.Id;
            return Results.Json(new { alreadyRedeemed = yaCanjeado });
        });

        // Tienda de monedas.
        Sincrono("GET", "/snap/store/balance", (_, u, _) => Results.Json(new { balance = u.Monedas }));
        Sincrono("GET", "/snap/store/welcome-gift", (_, u, _) =>
            Results.Json(new { claimed = u.RegaloReclamado, amount = u.RegaloReclamado ? 0 : almacen.RegaloDeBienvenida }));
        Sincrono("POST", "/snap/store/welcome-gift/claim", (_, u, _) =>
        {
            int monedas = u.RegaloReclamado ? 0 : almacen.RegaloDeBienvenida;
            u.RegaloReclamado = true;
            u.Monedas += monedas;
            return Results.Json(new { claimed = true, amount = monedas });
        });
        Sincrono("GET", "/snap/store/web-packs", (_, _, _) => Results.Json(PacksDeMonedas));
        Sincrono("GET", "/snap/store/products/{id}", (c, u, _) =>
        {
            string id = (string)c.Request.RouteValues["id"]!;
            if (!almacen.Productos.TryGetValue(id, out Producto? producto))
                return Error(404, "PRODUCT_NOT_FOUND", "No existe ese producto.");
            int quedan = Math.Max(0, producto.PruebasGratis - u.PruebasUsadas.GetValueOrDefault(id));
            return Results.Json(new { id, price = producto.Precio, isActive = true, freeTrials = producto.PruebasGratis, freeTrialsRemaining = quedan });
        });

        // Catálogos y estilos propios de la IA; eventos en la nube.
        Sincrono("GET", "/snap/ai-photo/presets", (c, _, _) => Results.Json(Presets
            .Where(p => p.Type == c.Request.Query["type"].ToString())
            .Select(p => new { id = p.Id, type = p.Type, category = p.Category, name = p.Name, thumbnailUrl = (string?)null })));
        Sincrono("GET", "/snap/ai-photo/presets/combos", (_, _, _) => Results.Json(new[]
        {
            new { id = "heroe-de-comic", themeId = "superheroe", finishId = "comic", name = "Héroe de cómic", thumbnailUrl = (string?)null },
        }));
        Sincrono("GET", "/snap/ai-photo/custom-styles", (c, u, _) =>
        {
            long.TryParse(c.Request.Query["eventId"], out long evento);
            return Results.Json(u.Estilos.Where(e => e.EventId == evento).Select(e => new { id = e.Id, e.EventId, name = e.Name, prompt = e.Prompt }));
        });
        Sincrono("POST", "/snap/ai-photo/custom-styles", (_, u, d) => GuardarEstilo(u, null, d));
        Sincrono("PUT", "/snap/ai-photo/custom-styles/{id}", (c, u, d) => GuardarEstilo(u, (string)c.Request.RouteValues["id"]!, d));
        Sincrono("DELETE", "/snap/ai-photo/custom-styles/{id}", (c, u, _) =>
            u.Estilos.RemoveAll(e => e.Id == (string)c.Request.RouteValues["id"]!) > 0
                ? Results.NoContent()
                : Error(404, "AI_PHOTO_CUSTOM_STYLE_NOT_FOUND", "No existe ese estilo."));
        ConSesion("POST", "/snap/events/user/{userId}", async (c, u) =>
        {
            if ((string)c.Request.RouteValues["userId"]! != u.Id)
                return Error(403, "FORBIDDEN", "Ese usuario no es el de la sesión.");
            string? nombre = c.Request.HasFormContentType ? (await c.Request.ReadFormAsync())["name"].ToString() : null;
            if (string.IsNullOrWhiteSpace(nombre))
                return Error(400, "INVALID_EVENT", "Falta el nombre del evento.");
            lock (almacen.Cerrojo)
            {
                long id = 1000 + u.Eventos.Count + 1;
                u.Eventos.Add(id);
                return Results.Json(new { id });
            }
        });

        // Ediciones con IA: cobran una prueba gratis o el precio en monedas; sin ellas, INSUFFICIENT_SNAPCOINS.
        foreach ((string ruta, string productoId) in Ediciones)
        {
            ConSesion("POST", ruta, async (c, u) =>
            {
                string clave = c.Request.Headers["Idempotency-Key"].ToString();
                if (string.IsNullOrWhiteSpace(clave))
                    return Error(400, "IDEMPOTENCY_KEY_REQUIRED", "Falta la cabecera Idempotency-Key.");
                IFormCollection? form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                IFormFile? imagen = form?.Files.GetFile("image");
                if (form is null || imagen is null || imagen.Length == 0)
                    return Error(400, "AI_PHOTO_INPUT_REQUIRED", "Falta la imagen.");
                using var memoria = new MemoryStream();
                await imagen.CopyToAsync(memoria);
                lock (almacen.Cerrojo)
                {
                    if (u.Ediciones.TryGetValue(clave, out var hecha))
                        return Results.Json(new { idempotentReplay = true, imageBase64 = hecha.Base64, mimeType = hecha.Tipo, transaction = new { status = "completed" } });
                    if (FaltaDato(productoId, form, u) is { } falta)
                        return falta;
                    Producto producto = almacen.Productos[productoId];
                    int usadas = u.PruebasUsadas.GetValueOrDefault(productoId);
                    if (usadas < producto.PruebasGratis)
                        u.PruebasUsadas[productoId] = usadas + 1;
                    else if (u.Monedas >= producto.Precio)
                        u.Monedas -= producto.Precio;
                    else
                        return Error(400, "INSUFFICIENT_SNAPCOINS", "Saldo insuficiente.");
                    // El motor de IA no se reconstruye: la edición devuelve la foto recibida.
                    u.Ediciones[clave] = (Convert.ToBase64String(memoria.ToArray()), imagen.ContentType);
                    return Results.Json(new { imageBase64 = u.Ediciones[clave].Base64, mimeType = imagen.ContentType, transaction = new { status = "completed" } });
                }
            });
        }
    }

    /// <summary>Lo que le falta a la edición de ese producto para poder hacerse, o null.</summary>
    private static IResult? FaltaDato(string producto, IFormCollection form, Usuario usuario)
    {
        string Campo(string nombre) => form[nombre].ToString().Trim();
        bool EsPreset(string id, string tipo) => Presets.Any(p => p.Id == id && p.Type == tipo);
        return producto switch
        {
            "ai_photo_style" when form["presetIds"].Count == 0 => Error(400, "AI_PHOTO_INPUT_REQUIRED", "Faltan los estilos."),
            "ai_photo_style" when !form["presetIds"].All(id => EsPreset(id ?? "", "style")) => Error(400, "AI_PHOTO_PRESET_INVALID", "Estilo desconocido."),
            "ai_photo_background" when !EsPreset(Campo("presetId"), "background") => Error(400, "AI_PHOTO_PRESET_INVALID", "Fondo desconocido."),
            "ai_photo_custom" when Campo("customStyleId") is { Length: > 0 } id && usuario.Estilos.All(e => e.Id != id)
                => Error(404, "AI_PHOTO_CUSTOM_STYLE_NOT_FOUND", "No existe ese estilo."),
            "ai_photo_custom" when Campo("customStyleId").Length == 0 && Campo("prompt").Length == 0 => Error(400, "AI_PHOTO_INPUT_REQUIRED", "Falta el texto."),
            "ai_photo_custom" when Campo("prompt").Length > 500 => Error(400, "AI_PHOTO_TEXT_TOO_LONG", "Texto demasiado largo."),
            "ai_torvotec_stickers" or "ai_torvotec_caricature" when Campo("style").Length == 0 => Error(400, "AI_PHOTO_INPUT_REQUIRED", "Falta el estilo."),
            "ai_torvotec_stickers" or "ai_torvotec_caricature" when Campo("theme").Length > 160 => Error(400, "AI_PHOTO_TEXT_TOO_LONG", "Temática demasiado larga."),
            _ => null,
        };
    }

    private static IResult GuardarEstilo(Usuario usuario, string? id, JsonElement d)
    {
        string nombre = Texto(d, "name")?.Trim() ?? "", prompt = Texto(d, "prompt")?.Trim() ?? "";
        long evento = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("eventId", out JsonElement e) && e.TryGetInt64(out long n) ? n : 0;
        if (nombre.Length == 0 || prompt.Length == 0)
            return Error(400, "AI_PHOTO_INPUT_REQUIRED", "Faltan el nombre o el texto.");
        if (nombre.Length > 40 || prompt.Length > 500)
            return Error(400, "AI_PHOTO_TEXT_TOO_LONG", "Texto demasiado largo.");
        if (id is not null && usuario.Estilos.RemoveAll(x => x.Id == id) == 0)
            return Error(404, "AI_PHOTO_CUSTOM_STYLE_NOT_FOUND", "No existe ese estilo.");
        if (id is null && usuario.Estilos.Count(x => x.EventId == evento) >= 20)
            return Error(400, "AI_PHOTO_CUSTOM_STYLE_LIMIT", "Demasiados estilos en el evento.");
        var estilo = new EstiloPropio(id ?? Guid.NewGuid().ToString("N"), evento, nombre, prompt);
        usuario.Estilos.Add(estilo);
        return Results.Json(new { customStyle = new { id = estilo.Id, eventId = estilo.EventId, name = estilo.Name, prompt = estilo.Prompt } });
    }

    private static string NombreDe(Usuario usuario) => (usuario.Nombre + " " + usuario.Apellidos).Trim();

    private static bool EsCorreo(string? correo)
        => !string.IsNullOrWhiteSpace(correo) && MailAddress.TryCreate(correo.Trim(), out _);

    private static string? Bearer(HttpContext c)
    {
        string cabecera = c.Request.Headers.Authorization.ToString();
        return cabecera.StartsWith("Bearer ", StringComparison.Ordinal) ? cabecera["Bearer ".Length..].Trim() : null;
    }

    private static async Task<JsonElement> Leer(HttpRequest peticion)
    {
        if (peticion.HasFormContentType)
            return default;
        try
        {
            using JsonDocument documento = await JsonDocument.ParseAsync(peticion.Body);
            return documento.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static string? Texto(JsonElement datos, string nombre)
        => datos.ValueKind == JsonValueKind.Object && datos.TryGetProperty(nombre, out JsonElement valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;

    private static IResult Error(int estado, string codigo, string mensaje)
        => Results.Json(new { code = codigo, message = mensaje }, statusCode: estado);
}
