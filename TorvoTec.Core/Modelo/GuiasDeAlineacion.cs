namespace TorvoTec.Core.Modelo;

/// <summary>
/// Las guías de alineación del editor y el encaje de las cajas dentro del
/// lienzo. Es lógica pura para poder probarla.
/// </summary>
public static class GuiasDeAlineacion
{
    /// <summary>Una caja en el sistema del lienzo (unidades de presentación).</summary>
    public readonly record struct Caja(double X, double Y, double Ancho, double Alto)
    {
        public double Derecha => X + Ancho;
        public double Abajo => Y + Alto;
    }

    /// <summary>
    /// Una línea que marca por donde la pieza concuerda con otra o con el lienzo.
    /// Va en coordenadas del lienzo.
    /// </summary>
    public readonly record struct Guia(bool Vertical, double Posicion, double Desde, double Hasta);

    /// <summary>Lo que hay que poner en pantalla: la caja encajada y las guías encendidas.</summary>
    public sealed record Resultado(Caja Caja, IReadOnlyList<Guia> Guias);

    /// <summary>
    /// Mover una caja: la encierra en el lienzo y busca en que bordes o en el
    /// centro concuerda (X 0, centro, derecha; Y 0, centro, abajo).
    /// </summary>
    public static Resultado Mover(
        Caja caja,
        double anchoLienzo,
        double altoLienzo,
        IReadOnlyList<Caja> otras,
        double umbral,
        bool mostrarGuias = true)
    {
        caja = caja with
        {
            X = Encerrar(caja.X, caja.Ancho, anchoLienzo),
            Y = Encerrar(caja.Y, caja.Alto, altoLienzo),
        };
        return new Resultado(
            caja,
            mostrarGuias
                ? GuiasDe(caja, anchoLienzo, altoLienzo, otras, umbral)
                : new List<Guia>());
    }

    /// <summary>Los bordes que se mueven al estirar una esquina.</summary>
    [Flags]
    public enum Bordes
    {
        Ninguno = 0,
        Izquierdo = 1,
        Derecho = 2,
        Superior = 4,
        Inferior = 8,
    }

    /// <summary>
    /// Redimensionar: sólo los bordes que se mueven -los de la esquina agarrada-
    /// se encierran en el lienzo, sin dejar la caja por debajo del mínimo.
    /// El opuesto queda quieto aunque se salga un poco: estirar una esquina no
    /// encierra la otra.
    /// </summary>
    public static Resultado Redimensionar(
        Caja caja,
        Bordes moviendo,
        double anchoLienzo,
        double altoLienzo,
        IReadOnlyList<Caja> otras,
        double umbral,
        double minimo = 10,
        bool mostrarGuias = true)
    {
        double x = caja.X, derecha = caja.Derecha, y = caja.Y, abajo = caja.Abajo;

        if (moviendo.HasFlag(Bordes.Izquierdo))
            x = Math.Clamp(x, Math.Min(0, derecha - minimo), derecha - minimo);
        if (moviendo.HasFlag(Bordes.Derecho))
            derecha = Math.Clamp(derecha, x + minimo, Math.Max(anchoLienzo, x + minimo));
        if (moviendo.HasFlag(Bordes.Superior))
            y = Math.Clamp(y, Math.Min(0, abajo - minimo), abajo - minimo);
        if (moviendo.HasFlag(Bordes.Inferior))
            abajo = Math.Clamp(abajo, y + minimo, Math.Max(altoLienzo, y + minimo));

        // Width and height are rebuilt from the edges, so edges not being moved keep their
        // original values even if they lie outside the canvas.
        var caja2 = new Caja(x, y, derecha - x, abajo - y);
        return new Resultado(
            caja2,
            mostrarGuias
                ? GuiasDe(caja2, anchoLienzo, altoLienzo, otras, umbral)
                : new List<Guia>());
    }

    /// <summary>
    /// Encierra una posición de modo que la caja no se salga del lienzo. Si la
    /// caja es más ancha que el lienzo la deja entre ese borde y 0, de modo que
    /// siga cubriendo todo el lienzo.
    /// </summary>
    public static double Encerrar(double posicion, double tamano, double lienzo)
    {
        double maximo = lienzo - tamano;
        // Min/Max keep the bounds ordered when the box is larger than the canvas. For example,
        // lienzo 100 and tamano 150 give maximo -50, so the position stays in [-50, 0] and the box
        // still covers the canvas.
        return Math.Clamp(posicion, Math.Min(0, maximo), Math.Max(0, maximo));
    }

    // Las posiciones con las que una caja puede engancharse: el 0, el centro y
    // el lado del lienzo, y luego el inicio, el centro y el final de cada otra caja.
    private static List<(double, Caja? de)> Referencias(
        bool vertical, double lado, IReadOnlyList<Caja> otras)
    {
        // Canvas references come first, followed by three per other box. With no other boxes there
        // are only the canvas 0, centre and side.
        var referencias = new List<(double, Caja?)> { (0, null), (lado / 2, null), (lado, null) };
        foreach (var otra in otras)
        {
            if (vertical) referencias.AddRange(new[]
            {
                (otra.X, (Caja?)otra), (otra.X + otra.Ancho / 2, (Caja?)otra), (otra.Derecha, (Caja?)otra),
            });
            else referencias.AddRange(new[]
            {
                (otra.Y, (Caja?)otra), (otra.Y + otra.Alto / 2, (Caja?)otra), (otra.Abajo, (Caja?)otra),
            });
        }
        return referencias;
    }

    private static List<Guia> GuiasDe(
        Caja caja, double anchoLienzo, double altoLienzo, IReadOnlyList<Caja> otras, double umbral)
    {
        var guias = new List<Guia>();

        // verticales: lados y centro de la caja contra las referencias en X
        foreach (var (posicion, de) in Referencias(true, anchoLienzo, otras))
        {
            // A reference lights up if the box's start, centre or end lies within umbral of it,
            // inclusive.
            if (!new[] { caja.X, caja.X + caja.Ancho / 2, caja.Derecha }
                .Any(m => Math.Abs(m - posicion) <= umbral)) continue;

            // A guide against another box spans both boxes. A guide against the canvas spans the
            // whole canvas height.
            double desde = de is { } otra ? Math.Min(caja.Y, otra.Y) : 0;
            double hasta = de is { } otra2 ? Math.Max(caja.Abajo, otra2.Abajo) : altoLienzo;
            Anadir(guias, new Guia(true, posicion, desde, hasta));
        }

        // horizontales
        foreach (var (posicion, de) in Referencias(false, altoLienzo, otras))
        {
            if (!new[] { caja.Y, caja.Y + caja.Alto / 2, caja.Abajo }
                .Any(m => Math.Abs(m - posicion) <= umbral)) continue;

            double desde = de is { } otra ? Math.Min(caja.X, otra.X) : 0;
            double hasta = de is { } otra2 ? Math.Max(caja.Derecha, otra2.Derecha) : anchoLienzo;
            Anadir(guias, new Guia(false, posicion, desde, hasta));
        }

        return guias;
    }

    private static void Anadir(List<Guia> guias, Guia nueva)
    {
        int i = guias.FindIndex(g =>
            g.Vertical == nueva.Vertical && Math.Abs(g.Posicion - nueva.Posicion) < 0.5);
        if (i < 0) { guias.Add(nueva); return; }
        guias[i] = guias[i] with
        {
            Desde = Math.Min(guias[i].Desde, nueva.Desde),
            Hasta = Math.Max(guias[i].Hasta, nueva.Hasta),
        };
    }
}
