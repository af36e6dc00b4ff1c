/*
 * Runs whole account workflows through ServicioDeCuenta against one ServidorDePrueba shared by the
 * class through IClassFixture. Each test gets a fresh temporary data folder and a fresh email, so
 * accounts never collide, but the server's Almacen is shared: tests seed it with their own codes
 * and read recovery codes and balances from it. Tests that reuse one folder with a second service
 * show what survives a restart on disk.
 */
using SkiaSharp;
using TorvoTec.Core.Idiomas;
using TorvoTec.Core.Modelo;
using TorvoTec.Cuenta;
using TorvoTec.Cuenta.AiPhoto;

namespace TorvoTec.Tests.Cuenta;

/// <summary>Los trabajos de la cuenta a través de ServicioDeCuenta, contra el stand-in del servidor.</summary>
public sealed class TrabajosDeCuentaTests(ServidorDePrueba servidor) : PruebasDeCuenta, IClassFixture<ServidorDePrueba>
{
    /// <summary>
    /// Uses the fixture's address and a new temporary folder unless a folder is passed in, for
    /// example to simulate a restart.
    /// </summary>
    private Task<(ServicioDeCuenta Cuenta, string Correo)> ConSesionAsync(string? carpeta = null, bool recordar = false)
        => ConSesionAsync(servidor.Direccion, carpeta ?? Carpeta(), recordar);

    /// <summary>
    /// Encodes a real 16 × 16 sky-blue JPEG at quality 80, small enough to send to the AI
    /// endpoints.
    /// </summary>
    private static byte[] Jpeg()
    {
        using var foto = new SKBitmap(16, 16);
        foto.Erase(SKColors.SkyBlue);
        return foto.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }

    [Fact]
    public async Task IniciarSesionRecordandolaLaRestauraTrasReiniciar()
    {
        string carpeta = Carpeta();
        (ServicioDeCuenta primera, string correo) = await ConSesionAsync(carpeta, recordar: true);
        // The first service is disposed before its files are read and before a second service
        // opens the same folder.
        primera.Dispose();
        // Los tokens recordados están cifrados en disco.
        Assert.DoesNotContain("eyJ", File.ReadAllText(Path.Combine(carpeta, "remembered-session.json")));

        using ServicioDeCuenta tras = Crear(servidor.Direccion, carpeta);
        // The new instance must rebuild the session solely from the remembered file in the folder.
        ResultadoDeCuenta<SesionDeCuenta> restaurada = await tras.RestaurarSesionAsync();
        Assert.True(restaurada.Exito, restaurada.Motivo);
        Assert.Equal(correo, restaurada.Valor!.Email);
        // forzar makes the licence check call the server with the restored tokens.
        Assert.True((await tras.ObtenerAccesoAsync(forzar: true)).Exito);
    }

    [Fact]
    public async Task CerrarSesionOlvidaLaSesionYLaRecordada()
    {
        string carpeta = Carpeta();
        (ServicioDeCuenta cuenta, _) = await ConSesionAsync(carpeta, recordar: true);
        using (cuenta)
        {
            // Logging out on purpose must not raise SesionCaducada; that event is meant for
            // sessions the server ends.
            bool caducada = false;
            cuenta.SesionCaducada += (_, _) => caducada = true;
            Assert.True((await cuenta.CerrarSesionAsync()).Exito);
            Assert.False(cuenta.EstaIniciada);
            Assert.False(caducada);
        }
        using ServicioDeCuenta tras = Crear(servidor.Direccion, carpeta);
        // Logout also deleted the remembered session, so restoring finds nothing.
        Assert.False((await tras.RestaurarSesionAsync()).Exito);
    }

    [Fact]
    public async Task RegistrarseRechazaUnCodigoDeDistribuidorErroneo()
    {
        servidor.Almacen.AnadirDistribuidor("TIENDA01");
        using ServicioDeCuenta cuenta = Crear(servidor.Direccion, Carpeta());
        string codigoErroneo = TextosDelNucleo.T("Cta_Err_CodigoDeDistribuidor");
        // Mal escrito no llega al servidor; bien escrito pero desconocido lo rechaza el servidor.
        Assert.Equal(codigoErroneo, (await cuenta.RegistrarAsync("Ana", "Ruiz", CorreoNuevo(), "600", Clave, "T1!")).Motivo);
        // A well-formed but unknown code is rejected by the server with the same message as a
        // malformed one.
        Assert.Equal(codigoErroneo, (await cuenta.RegistrarAsync("Ana", "Ruiz", CorreoNuevo(), "600", Clave, "OTRA0001")).Motivo);

        string correo = CorreoNuevo();
        // The padded lower-case code is trimmed and upper-cased before the server matches it
        // against TIENDA01.
        Assert.True((await cuenta.RegistrarAsync("Ana", "Ruiz", correo, "600", Clave, " tienda01 ")).Exito);
        // Registering the same email twice is refused with its own message.
        Assert.Equal(TextosDelNucleo.T("Cta_Err_CorreoYaRegistrado"), (await cuenta.RegistrarAsync("Ana", "Ruiz", correo, "600", Clave)).Motivo);
        Assert.True((await cuenta.IniciarSesionAsync(correo, Clave, recordar: false)).Exito);
    }

    [Fact]
    public async Task ElCodigoDeRecuperacionDelCorreoPoneUnaContrasenaNueva()
    {
        (ServicioDeCuenta cuenta, string correo) = await ConSesionAsync();
        using (cuenta)
        {
            Assert.True((await cuenta.PedirCodigoDeRecuperacionAsync(correo)).Exito);
            // The fixture exposes the code that would have been emailed.
            string codigo = servidor.Almacen.CodigoDeRecuperacion(correo)!;
            Assert.Equal(TextosDelNucleo.T("Cta_Err_CorreoRecuperacionNoValido"),
                (await cuenta.PedirCodigoDeRecuperacionAsync(CorreoNuevo())).Motivo);

            Assert.Equal(TextosDelNucleo.T("Cta_Err_CodigoNoValido"),
                (await cuenta.RestablecerContrasenaAsync("ABC123", "nueva-clave")).Motivo);
            // Only the code issued for this email works; a made-up one such as "ABC123" is
            // rejected.
            ResultadoDeCuenta cambiada = await cuenta.RestablecerContrasenaAsync(codigo, "nueva-clave");
            Assert.True(cambiada.Exito, cambiada.Motivo);
            // After logging out, the old password must fail and the new one must work.
            await cuenta.CerrarSesionAsync();
            Assert.False((await cuenta.IniciarSesionAsync(correo, Clave, recordar: false)).Exito);
            Assert.True((await cuenta.IniciarSesionAsync(correo, "nueva-clave", recordar: false)).Exito);
        }
    }

    [Fact]
    public async Task ElPerfilLlegaDelServidorYQuedaEnCache()
    {
        (ServicioDeCuenta cuenta, string correo) = await ConSesionAsync();
        using (cuenta)
        {
            ResultadoDeCuenta<PerfilDeUsuario> perfil = await cuenta.ObtenerPerfilAsync();
            Assert.True(perfil.Exito, perfil.Motivo);
            // The name is first and last name joined; a fresh fetch is not from cache, but the
            // copy kept in PerfilEnCache is marked as cached.
            Assert.Equal(("Ana Ruiz", correo, PlanDeCuenta.Gratis, false),
                (perfil.Valor!.Nombre, perfil.Valor.Email, perfil.Valor.Plan, perfil.Valor.DesdeCache));
            Assert.True(cuenta.PerfilEnCache!.DesdeCache);
        }
    }

    [Fact]
    public async Task LaComprobacionDeLicenciaDejaLaCuentaEnElPlanGratuito()
    {
        string carpeta = Carpeta();
        (ServicioDeCuenta cuenta, _) = await ConSesionAsync(carpeta);
        using (cuenta)
        {
            // The test server grants no licence, so the forced check succeeds but leaves the
            // Gratis plan. It writes exactly one .bin file into the access cache folder.
            ResultadoDeCuenta<AccesoDelPlan> acceso = await cuenta.ObtenerAccesoAsync(forzar: true);
            Assert.True(acceso.Exito, acceso.Motivo);
            Assert.False(acceso.Valor!.EsPro);
            Assert.Equal(PlanDeCuenta.Gratis, cuenta.AccesoActual.Plan);
            Assert.Equal(TextosDelNucleo.T("Cta_Sub_Gratuito"), cuenta.AccesoActual.MotivoSiNoEsPro);
            Assert.Single(Directory.GetFiles(Path.Combine(carpeta, "subscription-access-cache"), "*.bin"));
        }
    }

    [Fact]
    public async Task LosPlanesYElEnlaceDeCompra()
    {
        (ServicioDeCuenta cuenta, _) = await ConSesionAsync();
        using (cuenta)
        {
            ResultadoDeCuenta<IReadOnlyList<PlanDeSuscripcion>> planes = await cuenta.ObtenerPlanesAsync();
            Assert.True(planes.Exito, planes.Motivo);
            // Monthly comes first and annual second; the annual plan is the default.
            Assert.Equal(["$rc_monthly", "$rc_annual"], planes.Valor!.Select(p => p.PaqueteId));
            PlanDeSuscripcion anual = planes.Valor![1];
            Assert.True(anual.EsAnual && anual.PorDefecto);
            Assert.Equal("EUR", anual.Moneda); // el país que dice Cloudflare es España
            // Price and currency follow Spain, as answered by SinCloudflare: euros with a comma as
            // the decimal mark.
            Assert.Contains("139,99", anual.Precio);

            string enlace = cuenta.EnlaceDeCompra(anual.PaqueteId, anual.Moneda)!.OriginalString;
            Assert.StartsWith("https://pay.rev.cat/", enlace);
            // The link carries the user id and the package id, with "$" escaped as %24, then the
            // email and the currency.
            Assert.Contains("/" + cuenta.SesionActual!.UsuarioId + "?package_id=%24rc_annual&email=", enlace);
            Assert.EndsWith("&currency=EUR", enlace);
        }
    }

    [Fact]
    public async Task CanjearUnRegaloDeTiempo()
    {
        // A unique code keeps runs from clashing in the shared Almacen.
        string codigo = "REGALO" + Guid.NewGuid().ToString("N")[..8];
        servidor.Almacen.AnadirRegaloDeTiempo(codigo);
        (ServicioDeCuenta cuenta, _) = await ConSesionAsync();
        (ServicioDeCuenta otra, _) = await ConSesionAsync();
        using (cuenta)
        using (otra)
        {
            // The first redemption succeeds with Valor false; the same account redeeming again
            // gets true, while another account is refused.
            ResultadoDeCuenta<bool> canje = await cuenta.CanjearCodigoAsync(codigo);
            Assert.True(canje.Exito, canje.Motivo);
            Assert.False(canje.Valor);
            Assert.False(cuenta.AccesoActual.EsPro); // la licencia se vuelve a comprobar y el stand-in no la da
            Assert.True((await cuenta.CanjearCodigoAsync(codigo)).Valor);
            Assert.Equal(TextosDelNucleo.T("Cta_Err_RegaloYaCanjeado"), (await otra.CanjearCodigoAsync(codigo)).Motivo);
            Assert.Equal(TextosDelNucleo.T("Cta_Err_RegaloNoExiste"), (await otra.CanjearCodigoAsync("NOEXISTE")).Motivo);
        }
    }

    [Fact]
    public async Task TrasCincuentaSalidasGratisLlevanMarcaDeAguaEnEsteEquipo()
    {
        string carpeta = Carpeta();
        // The guest service and the later logged-in one share this folder, so the usage count
        // carries over between them.
        using (ServicioDeCuenta invitado = Crear(servidor.Direccion, carpeta))
        {
            // None of the first fifty outputs needs a watermark; after them no free outputs
            // remain.
            Assert.All(Enumerable.Range(0, 50), _ => Assert.False(invitado.RegistrarComposicionFinalizada()));
            Assert.Equal(0, invitado.ComposicionesGratisRestantes);
            Assert.True(invitado.RequiereMarcaDeAgua);
        }
        // The usage files must not hold the count as readable text "50".
        Assert.All(Directory.GetFiles(Path.Combine(carpeta, "subscription-usage")),
            archivo => Assert.DoesNotContain("50", File.ReadAllText(archivo)));

        // Otro arranque, ya con una cuenta: el cupo es del equipo y no vuelve a empezar.
        (ServicioDeCuenta cuenta, _) = await ConSesionAsync(carpeta);
        using (cuenta)
        {
            // The new logged-in session on the same folder starts from the fifty already used.
            Assert.Equal(50, cuenta.ComposicionesUsadas);
            // The fifty-first output requires a watermark.
            Assert.True(cuenta.RegistrarComposicionFinalizada());
            using var foto = new SKBitmap(400, 300);
            foto.Erase(SKColors.Black);
            cuenta.AplicarMarcaDeAgua(foto);
            // On an all-black 400 × 300 bitmap, any pixel that is not black proves the watermark
            // was drawn.
            Assert.Contains(foto.Pixels, pixel => pixel != SKColors.Black);
        }
    }

    [Fact]
    public async Task ElSaldoElRegaloDeBienvenidaYLosPacksDeMonedas()
    {
        // Sets the welcome gift to 25 coins.
        servidor.Almacen.RegaloDeBienvenida = 25;
        (ServicioDeCuenta cuenta, string correo) = await ConSesionAsync();
        using (cuenta)
        {
            // The balance starts at 0 and the gift is unclaimed. Claiming it sets the local
            // balance to 25, and a second claim reports it as claimed with 0 coins.
            Assert.Equal(0, (await cuenta.GetSnapCoinBalanceAsync()).Value);
            Assert.Equal(new AiWelcomeGift(false, 25), (await cuenta.GetWelcomeGiftAsync()).Value);
            Assert.True((await cuenta.ClaimWelcomeGiftAsync()).Success);
            Assert.Equal(25, cuenta.LastSnapCoinBalance);
            Assert.Equal(new AiWelcomeGift(true, 0), (await cuenta.ClaimWelcomeGiftAsync()).Value);
            Assert.Equal(25, servidor.Almacen.Saldo(correo));

            IReadOnlyList<AiCoinPack> packs = (await cuenta.GetCoinPacksAsync()).Value!;
            // The test server offers packs of 100 and 500 coins; the payment link for the first
            // carries the user id and the prefilled email.
            Assert.Equal([100, 500], packs.Select(p => p.Coins));
            string pago = cuenta.CoinPaymentUri(packs[0])!.Query;
            Assert.Contains("client_reference_id=" + cuenta.SesionActual!.UsuarioId + "&prefilled_email=", pago);
        }
    }

    [Fact]
    public async Task ElPrecioLasPruebasGratisYElPreflightSinMonedas()
    {
        // Gives the sticker product one free try.
        servidor.Almacen.PonerPruebasGratis(AiGenerations.StickersProduct, 1);
        (ServicioDeCuenta cuenta, _) = await ConSesionAsync();
        using (cuenta)
        {
            // Wraps CheckWithinAsync with the live balance and the product's offer; pendientes is
            // how many generations the check must cover.
            Task<AiFailure?> Preflight(string producto, int pendientes) => AiPreflight.CheckWithinAsync(
                cuenta.GetSnapCoinBalanceAsync, async ct => (await cuenta.GetAiOfferAsync(producto, ct))!,
                pendientes, AiPreflight.DefaultLimit, CancellationToken.None);

            Assert.Equal(2, (await cuenta.GetAiPriceAsync("ai_photo_style")).Value);
            Assert.Equal(new AiPrice(4, 1, 1), (await cuenta.GetAiOfferAsync(AiGenerations.StickersProduct)).Value);
            // With 0 coins, one pending sticker is covered by the free try and two are not; an
            // unknown product reports Disabled.
            Assert.Null(await Preflight(AiGenerations.StickersProduct, 1)); // la prueba gratis la cubre
            Assert.Equal(AiFailure.InsufficientCoins, await Preflight(AiGenerations.StickersProduct, 2));
            Assert.Equal(AiFailure.Disabled, await Preflight("ai_no_existe", 1));

            var stickers = AiGenerations.Stickers(new ModoSticker { Calidad = CalidadSticker.Alta });
            Assert.True((await cuenta.ApplyAiEditAsync(Jpeg(), stickers)).Success);
            // After one sticker edit only the last number of the offer drops from 1 to 0, and with
            // no coins the next edit is refused.
            Assert.Equal(new AiPrice(4, 1, 0), (await cuenta.GetAiOfferAsync(AiGenerations.StickersProduct)).Value);
            Assert.Equal(AiFailure.InsufficientCoins, (await cuenta.ApplyAiEditAsync(Jpeg(), stickers)).Failure);
        }
    }

    [Fact]
    public async Task UnaEdicionConIaCuandoLaPruebaDaMonedas()
    {
        (ServicioDeCuenta cuenta, string correo) = await ConSesionAsync();
        using (cuenta)
        {
            // Gives 5 coins; one background edit leaves 4, and this server returns the sent bytes
            // unchanged.
            servidor.Almacen.DarMonedas(correo, 5);
            byte[] foto = Jpeg();
            AiResult<AiEditedImage> editada = await cuenta.ApplyAiEditAsync(foto, new AiEdit.Background("playa"));
            Assert.True(editada.Success, editada.Reason);
            Assert.Equal(foto, editada.Value!.Bytes);
            Assert.Equal(4, servidor.Almacen.Saldo(correo));
        }
    }
}
