// Stand-in (stubs/): the external sticker helper program and the PixCut cutter it drives,
// which are not in the repo. It speaks the line protocol that TorvoTec.Media.Stickers
// .AyudanteDeStickers expects: one order per run, one JSON line per event on stdout
// ({"tipo": ...}; errors carry "codigo" and "mensaje"), diagnostics on stderr.
//   warmup                                   -> {"tipo":"listo"}
//   trace <imagen> <trazos.json>             -> writes the strokes of the image, {"tipo":"trazos",...}
//   mount <imagen> <carpeta> [--caras N] [--titulo T] [--web W] [--logo L]
//                                            -> lays the stickers on a sheet, writes hoja.png and corte.json
//   print <carpeta>                          -> no PixCut is connected here: error SIN_PIXCUT
//   status                                   -> {"tipo":"estado","conectadas":0,...}
// Plain on purpose: edge tracing and a grid cut, no segmentation model and no cutter.
using System.Text.Json;
using SkiaSharp;

const string SinPixcut = "No hay ninguna PixCut conectada.";

try
{
    return args.FirstOrDefault() switch
    {
        "warmup" => Emitir(new { tipo = "listo" }),
        "trace" when args.Length >= 3 => Trazar(args[1], args[2]),
        "mount" when args.Length >= 3 => Montar(args[1], args[2], Opcion("--caras") is { } c ? int.Parse(c) : 8,
            Opcion("--titulo") ?? "", Opcion("--web") ?? "", Opcion("--logo")),
        "print" when args.Length >= 2 => Imprimir(args[1]),
        "status" => Emitir(new { tipo = "estado", conectadas = 0, lista = false, texto = SinPixcut }),
        _ => Fallar("ORDEN", "Orden desconocida: " + string.Join(' ', args), 2),
    };
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
{
    Console.Error.WriteLine(ex);
    return Fallar("ES", ex.Message);
}

string? Opcion(string nombre)
{
    var i = Array.IndexOf(args, nombre);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

static int Emitir(object linea, int codigo = 0)
{
    Console.WriteLine(JsonSerializer.Serialize(linea));
    return codigo;
}

static int Fallar(string codigo, string mensaje, int salida = 1) =>
    Emitir(new { tipo = "error", codigo, mensaje }, salida);

static float Luz(SKColor c) => c.Alpha < 16 ? 255 : 0.299f * c.Red + 0.587f * c.Green + 0.114f * c.Blue;

// Los trazos: los bordes de la imagen reducida a 360 px de ancho, encadenados píxel a píxel.
static int Trazar(string imagen, string destino)
{
    using var original = SKBitmap.Decode(imagen);
    if (original is null) return Fallar("IMAGEN", "No se puede leer la imagen.");
    var ancho = Math.Min(360, original.Width);
    var alto = Math.Max(1, (int)Math.Round(original.Height * (double)ancho / original.Width));
    using var chica = original.Resize(new SKImageInfo(ancho, alto), new SKSamplingOptions(SKFilterMode.Linear));

    var luz = new float[ancho, alto];
    for (var y = 0; y < alto; y++)
        for (var x = 0; x < ancho; x++)
            luz[x, y] = Luz(chica.GetPixel(x, y));
    var borde = new bool[ancho, alto];
    for (var y = 0; y + 1 < alto; y++)
        for (var x = 0; x + 1 < ancho; x++)
            borde[x, y] = Math.Abs(luz[x, y] - luz[x + 1, y]) + Math.Abs(luz[x, y] - luz[x, y + 1]) > 48;

    var trazos = new List<float[]>();
    for (var y = 0; y < alto; y++)
        for (var x = 0; x < ancho; x++)
        {
            if (!borde[x, y]) continue;
            var puntos = new List<float>();
            int cx = x, cy = y, pasos = 0;
            while (true)
            {
                borde[cx, cy] = false;
                if (pasos++ % 2 == 0) { puntos.Add(cx); puntos.Add(cy); }
                var siguiente = (X: -1, Y: -1);
                foreach (var (dx, dy) in Vecinos())
                    if (cx + dx is var nx && cy + dy is var ny && nx >= 0 && ny >= 0 && nx < ancho && ny < alto && borde[nx, ny])
                    { siguiente = (nx, ny); break; }
                if (siguiente.X < 0) break;
                (cx, cy) = siguiente;
            }
            if (puntos[^2] != cx || puntos[^1] != cy) { puntos.Add(cx); puntos.Add(cy); }
            if (puntos.Count >= 4) trazos.Add(puntos.ToArray());
        }
    if (trazos.Count == 0) return Fallar("SIN_TRAZOS", "La imagen no tiene bordes que trazar.");

    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destino))!);
    File.WriteAllText(destino, JsonSerializer.Serialize(new { ancho, alto, trazos }));
    return Emitir(new { tipo = "trazos", ruta = destino, cantidad = trazos.Count });

    static IEnumerable<(int, int)> Vecinos() =>
        [(1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1)];
}

// La hoja: la imagen de la IA en una cuadrícula de 2 columnas con una cara por casilla;
// cada casilla con algo dibujado es un sticker, recortado a lo suyo y puesto en una
// hoja de 10x15 a 300 ppp con su línea de corte.
static int Montar(string imagen, string carpeta, int caras, string titulo, string web, string? logo)
{
    using var original = SKBitmap.Decode(imagen);
    if (original is null) return Fallar("IMAGEN", "No se puede leer la imagen.");
    int columnas = 2, filas = Math.Max(1, (caras + 1) / 2);
    var piezas = new List<SKRectI>();
    for (var f = 0; f < filas; f++)
        for (var c = 0; c < columnas; c++)
        {
            var casilla = new SKRectI(original.Width * c / columnas, original.Height * f / filas,
                original.Width * (c + 1) / columnas, original.Height * (f + 1) / filas);
            int izq = int.MaxValue, arr = int.MaxValue, der = -1, aba = -1;
            for (var y = casilla.Top; y < casilla.Bottom; y += 2)
                for (var x = casilla.Left; x < casilla.Right; x += 2)
                    if (Luz(original.GetPixel(x, y)) < 235)
                    { izq = Math.Min(izq, x); arr = Math.Min(arr, y); der = Math.Max(der, x); aba = Math.Max(aba, y); }
            if (der - izq > casilla.Width / 10 && aba - arr > casilla.Height / 10)
                piezas.Add(new SKRectI(izq, arr, der + 1, aba + 1));
        }
    if (piezas.Count == 0) return Fallar("SIN_PIEZAS", "No hay ningún sticker en la imagen.");

    const int Ancho = 1200, Alto = 1800, Margen = 60, Cabecera = 170, Pie = 170;
    using var hoja = new SKBitmap(Ancho, Alto, false);
    using var lienzo = new SKCanvas(hoja);
    lienzo.Clear(SKColors.White);
    using var tinta = new SKPaint { Color = new SKColor(30, 32, 33), IsAntialias = true };
    using var letra = new SKFont(SKTypeface.Default, 80);
    lienzo.DrawText(titulo, Ancho / 2f, Margen + 90, SKTextAlign.Center, letra, tinta);

    using var dibujoDelLogo = string.IsNullOrWhiteSpace(logo) ? null : SKBitmap.Decode(logo);
    if (dibujoDelLogo is not null)
    {
        var escalaLogo = Math.Min(600f / dibujoDelLogo.Width, (Pie - 40f) / dibujoDelLogo.Height);
        var w = dibujoDelLogo.Width * escalaLogo; var h = dibujoDelLogo.Height * escalaLogo;
        lienzo.DrawBitmap(dibujoDelLogo, SKRect.Create(Ancho / 2f - w / 2, Alto - Pie + (Pie - h) / 2, w, h));
    }
    else
    {
        letra.Size = 48;
        lienzo.DrawText(web, Ancho / 2f, Alto - Margen - 20, SKTextAlign.Center, letra, tinta);
    }

    var filasHoja = (piezas.Count + 1) / 2;
    float celdaAncho = (Ancho - 2 * Margen) / 2f, celdaAlto = (Alto - Cabecera - Pie - Margen) / (float)filasHoja;
    var cortes = new List<float[]>();
    using var corte = new SKPaint { Color = new SKColor(200, 200, 200), IsStroke = true, StrokeWidth = 2, IsAntialias = true };
    for (var i = 0; i < piezas.Count; i++)
    {
        var p = piezas[i];
        var escala = Math.Min((celdaAncho - 40) / p.Width, (celdaAlto - 40) / p.Height);
        var w = p.Width * escala; var h = p.Height * escala;
        var x = Margen + (i % 2) * celdaAncho + (celdaAncho - w) / 2;
        var y = Cabecera + (i / 2) * celdaAlto + (celdaAlto - h) / 2;
        var destino = SKRect.Create(x, y, w, h);
        lienzo.DrawBitmap(original, p, destino);
        var linea = SKRect.Inflate(destino, 12, 12);
        lienzo.DrawRoundRect(linea, 16, 16, corte);
        cortes.Add([linea.Left, linea.Top, linea.Right, linea.Bottom]);
    }

    Directory.CreateDirectory(carpeta);
    var rutaHoja = Path.Combine(carpeta, "hoja.png");
    var rutaCorte = Path.Combine(carpeta, "corte.json");
    using (var png = hoja.Encode(SKEncodedImageFormat.Png, 100))
        File.WriteAllBytes(rutaHoja, png.ToArray());
    File.WriteAllText(rutaCorte, JsonSerializer.Serialize(new { ancho = Ancho, alto = Alto, cortes }));
    return Emitir(new { tipo = "hoja", hoja = rutaHoja, control = rutaCorte, piezas = piezas.Count });
}

// Mandar la hoja a la PixCut: aquí no hay ninguna, así que se dice y nada más.
static int Imprimir(string carpeta)
{
    if (!File.Exists(Path.Combine(carpeta, "hoja.png")) || !File.Exists(Path.Combine(carpeta, "corte.json")))
        return Fallar("SIN_HOJA", "En la carpeta no hay una hoja montada.");
    Emitir(new { tipo = "paso", texto = "Buscando la PixCut por USB..." });
    Console.Error.WriteLine("pixcut: 0 dispositivos encontrados por USB");
    return Fallar("SIN_PIXCUT", SinPixcut);
}
