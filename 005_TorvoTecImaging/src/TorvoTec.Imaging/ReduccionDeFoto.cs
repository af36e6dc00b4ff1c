namespace TorvoTec.Imaging;

// La escala, en mitades sucesivas hasta un octavo, a la que se puede reducir una foto sin
// quedar por debajo del ancho y el alto que se necesitan ni de que su lado mayor baje del
// lado mínimo.
public static class ReduccionDeFoto
{
    public const int LadoMinimo = 3000;

    public static float Escala(int ancho, int alto, double necesitaAncho, double necesitaAlto,
        int ladoMinimo = LadoMinimo)
    {
        float escala = 1f;

        while (escala > 0.125f)
        {
            float otra = escala / 2;

            if (ancho * otra < necesitaAncho || alto * otra < necesitaAlto || System.Math.Max(ancho, alto) * otra < ladoMinimo)
            {
                break;
            }

            escala = otra;
        }

        return escala;
    }
}
