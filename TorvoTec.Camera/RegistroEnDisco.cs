using System.Collections.Concurrent;
using TorvoTec.Core;

namespace TorvoTec.Camera;

// Anota lo que hacen estos programas. Hace falta porque no se pueden depurar:
// los lanza la app con la salida redirigida y no deja nada en pantalla.
// Se lee el archivo con notepad. Una línea por cosa, con la hora al principio.
// Las trazas salen muy rápido desde varios hilos: abrir, escribir y cerrar un
// archivo por cada una tarda lo suyo. Las líneas se meten en una cola y un hilo
// aparte las escribe, una detrás de otra. Si el disco tarda lo que sea, anotar
// no espera nunca.
public static class RegistroEnDisco
{
    // Cuántas líneas caben en la cola; con la cola llena, las nuevas no llegan
    // al archivo.
    private const int CabidaDeLaCola = 10_000;

    // El archivo crece a golpe de línea y nadie lo tira. Cuando se pasa de
    // tamaño se empieza de cero, que las líneas viejas valen poco.
    private const long TamanoMaximo = 2_000_000;

    // Si tras tantos intentos no se abre, se calla: no se puede hacer nada más
    // y de anotar no depende seguir trabajando.
    private const int IntentosPorLinea = 12;

    // Priority: cuando la máquina anda mal, el resto del trabajo va antes que
    // escribir una línea de un diario. El orden de las líneas no se toca: tiene
    // un único escritor.
    private static readonly BlockingCollection<string> Cola =
        new(CabidaDeLaCola);

    /// <summary>
    /// _encoladas counts only lines the queue accepted. _escritas rises once per line after both
    /// paths are tried, whether or not they succeeded, so Vaciar can always catch up.
    /// </summary>
    private static long _encoladas;
    private static long _escritas;

    // Junto al programa, en donde ya se mira, y en los datos del usuario: no
    // dependemos de que uno de los dos sitios se pueda escribir.
    public static string RutaJuntoAlPrograma =>
        Path.Combine(AppContext.BaseDirectory, "registro.log");

    // Por si el programa vive en una carpeta de solo lectura: los datos del
    // usuario se crean donde quiera que estén.
    public static string RutaEnDatosDelUsuario =>
        Path.Combine(RutasDeDatos.Registros, "registro.log");

    static RegistroEnDisco()
    {
        // The static constructor starts this single writer on first use of the class. As a
        // background thread it does not keep the process alive, so queued lines are lost at exit
        // unless Vaciar is called.
        new Thread(Vaciando)
        {
            IsBackground = true,
            Name = "registro",
            Priority = ThreadPriority.BelowNormal
        }.Start();
    }

    // Nunca tira al que llama: que el registro falle no puede tumbar la captura.
    public static void Anotar(string origen, string texto)
    {
        var linea = Componer(origen, texto);

        // Las recientes se guardan en todo caso, hasta cuando la cola se llena
        // y no cabe en el archivo.
        RecordarEnMemoria(linea);

        // TryAdd with no timeout never blocks. With 10,000 lines queued, the line is dropped and
        // not counted, so Vaciar does not wait for it.
        if (Cola.TryAdd(linea)) Interlocked.Increment(ref _encoladas);
    }

    // Lanzada en el hilo que anotó, cuando había quien mirara.
    public static event Action<string>? LineaAnotada;

    // Las últimas anotadas, para mirarlas sin abrir el archivo.
    public const int LineasRecientes = 500;
    private static readonly ConcurrentQueue<string> Recientes = new();

    public static IReadOnlyList<string> UltimasLineas() => [.. Recientes];

    private static void RecordarEnMemoria(string linea)
    {
        Recientes.Enqueue(linea);
        // Other threads may enqueue between the count and the dequeue; the loop trims until at
        // most 500 remain.
        while (Recientes.Count > LineasRecientes && Recientes.TryDequeue(out _)) { }

        // Handlers run on the caller's thread, so a slow handler slows Anotar itself.
        LineaAnotada?.Invoke(linea);
    }

    // Las líneas que llegan de otro proceso se guardan y se avisan igual que
    // las que anota esta app.
    public static void MostrarDeOtroProceso(string linea) => RecordarEnMemoria(linea);

    public static string Componer(string origen, string texto) =>
        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{origen}] {texto}";

    // Espera a que se vacíen las líneas encoladas hasta el momento. Para cuando
    // algo está a punto de morir y, muerto el proceso, no se escribe nada más.
    public static bool Vaciar(TimeSpan espera)
    {
        // Only lines queued up to this moment are awaited; later ones may still be pending when
        // this returns true.
        var hasta = Interlocked.Read(ref _encoladas);
        var ahora = DateTime.UtcNow + espera;
        while (Interlocked.Read(ref _escritas) < hasta)
        {
            if (DateTime.UtcNow > ahora) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    private static void Vaciando()
    {
        foreach (var linea in Cola.GetConsumingEnumerable())
        {
            // Both paths are written in turn for each line. A path that keeps failing costs up to
            // 390 ms (5 + 10 + … + 60) before the next line.
            Escribir(RutaJuntoAlPrograma, linea);
            Escribir(RutaEnDatosDelUsuario, linea);
            Interlocked.Increment(ref _escritas);
        }
    }

    private static void Escribir(string ruta, string linea)
    {
        // Se abre, se escribe y se cierra, y no se deja el archivo abierto.
        // Así otro puede leerlo mientras el programa sigue. Un solo escritor,
        // una detrás de otra: abrir y cerrar esto sigue siendo caro.
        for (var intento = 1; intento <= IntentosPorLinea; intento++)
        {
            try
            {
                var carpeta = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);

                // Size is checked before each append, so the file passes 2,000,000 bytes by at
                // most one line before it is deleted.
                if (File.Exists(ruta) && new FileInfo(ruta).Length > TamanoMaximo) File.Delete(ruta);

                using var archivo = new FileStream(ruta, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite, bufferSize: 4096, useAsync: false);
                // No byte-order mark is written at the start of a new file.
                using var escritor = new StreamWriter(archivo, new System.Text.UTF8Encoding(false));
                escritor.WriteLine(linea);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(intento * 5);
            }
            catch (Exception)
            {
                // Any error that is not an IOException drops the line for this path at once,
                // without retrying.
                return;
            }
        }
    }
}
