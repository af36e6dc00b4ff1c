namespace TorvoTec.Core.Modelo;

/// <summary>
/// Los iconos de los modos de captura en la pantalla de inicio del evento
/// (capas CapaIconoDeModo). Es logica pura para poder probarla. Lo que se
/// decide aqui es lo automatico:
///     - cuantos hay (uno por modo que ofrece el evento)
///     - su visibilidad
///     - donde van: en fila centrada, de izquierda a derecha en el orden del evento
/// </summary>
public static class IconosDeModo
{
    // Lo que mide un icono que no tiene tamano propio, en unidades de presentacion,
    // y el hueco entre dos iconos de la fila.
    private const double Lado = 140;
    private const double Separacion = 40;

    /// <summary>
    /// Los iconos se ensenan si la pantalla de inicio lo pide o si hay mas de un
    /// modo para elegir.
    /// </summary>
    public static bool SeEnsenan(Evento evento, bool esPro) =>
        evento.Pantallas.Inicio.MostrarIconosDeCabina ||
        evento.Captura.ModosDisponibles(esPro).Count > 1;

    /// <summary>
    /// Las capas CapaIconoDeModo de la pantalla de inicio reflejan el evento: se
    /// esconden las que sobran, se agregan las que faltan y se recolocan en fila.
    /// </summary>
    public static void Sincronizar(Evento evento, double anchoDelLienzo, double altoDelLienzo, bool esPro)
    {
        PantallaInicio inicio = evento.Pantallas.Inicio;
        List<CapaIconoDeModo> iconos = inicio.Capas.OfType<CapaIconoDeModo>().ToList();
        if (!SeEnsenan(evento, esPro))
        {
            // Se esconden las capas, no se borran: asi se recuperan si vuelven a ensenarse.
            foreach (CapaIconoDeModo icono in iconos) icono.Visible = false;
            return;
        }

        IReadOnlyList<ModoCaptura> modos = evento.Captura.ModosDisponibles(esPro);

        foreach (CapaIconoDeModo icono in iconos) icono.Visible = modos.Contains(icono.Modo);

        // New layers are created only for modes with no existing layer, including hidden ones, so
        // hidden layers are reused.
        foreach (ModoCaptura modo in modos.Where(m => iconos.All(i => i.Modo != m)))
        {
            var icono = new CapaIconoDeModo { Id = Guid.NewGuid().ToString("N"), Nombre = $"Icono {modo}", Modo = modo, Ancho = Lado, Alto = Lado };
            inicio.Capas.Add(icono);
            iconos.Add(icono);
        }

        // El texto -y el alto que depende de el- sigue las opciones de la pantalla.
        foreach (CapaIconoDeModo icono in iconos)
        {
            // If the cabin icons are not requested, they show only because there is more than one
            // mode, and then the text is forced on.
            icono.MostrarTexto = inicio.MostrarTextoEnIconos || !inicio.MostrarIconosDeCabina;
            // With text, the height is the width plus 1.8 × the text size. For example, 140 + 20 ×
            // 1.8 = 176.
            icono.Alto = icono.MostrarTexto ? icono.Ancho + icono.TamanoTexto * 1.8 : icono.Ancho;
        }

        // The row follows the order of modos. First always finds a layer, because every mode
        // without one was given a layer above.
        ColocarEnFila(modos.Select<ModoCaptura, Capa>(modo => iconos.First(i => i.Modo == modo)).ToList(), anchoDelLienzo, altoDelLienzo);
    }

    // Coloca los iconos en fila, centrada en el ancho del lienzo y a media altura.
    private static void ColocarEnFila(List<Capa> fila, double anchoDelLienzo, double altoDelLienzo)
    {
        if (fila.Count == 0) return;

        // Un icono sin tamano usa el lado por defecto; si hay varios, todos se
        // igualan a ese ancho conservando su proporcion.
        foreach (Capa icono in fila)
        {
            if (icono.Ancho <= 0) icono.Ancho = Lado;
            if (icono.Alto <= 0) icono.Alto = Lado;
            if (fila.Count > 1 && Math.Abs(icono.Ancho - Lado) > 0.5)
            {
                // Height is scaled before the width is replaced, because the ratio needs the old
                // width.
                icono.Alto *= Lado / icono.Ancho;
                icono.Ancho = Lado;
            }
        }

        double separacion = Separacion;
        double total = fila.Sum(c => c.Ancho) + separacion * (fila.Count - 1);
        if (total > anchoDelLienzo && total > 0)
        {
            // Icons and gaps shrink together to fit the canvas. For example, three 140 icons with
            // two 40 gaps total 500; on a 400 canvas escala is 0.8, giving 112 icons and 32 gaps.
            double escala = anchoDelLienzo / total;
            foreach (Capa icono in fila) { icono.Ancho *= escala; icono.Alto *= escala; }
            separacion *= escala;
            total = anchoDelLienzo;
        }

        double x = (anchoDelLienzo - total) / 2;
        foreach (Capa icono in fila)
        {
            icono.X = x;
            // Y puts the top edge at half the canvas height; it is not vertically centred.
            icono.Y = altoDelLienzo * 0.5;
            x += icono.Ancho + separacion;
        }
    }
}
