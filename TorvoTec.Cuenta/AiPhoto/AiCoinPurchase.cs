namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>Seguimiento del cobro de un pack de monedas basado en enlace: la aplicación
/// fotografía el saldo al abrir el pago y va consultándolo hasta que ha subido.
///
/// Estado puro: el temporizador y la barra de progreso los lleva la página.</summary>
public sealed class AiCoinPurchase
{
    public int? BalanceBefore { get; private set; }
    public bool Waiting { get; private set; }

    /// <summary>Se puede abrir el selector de packs (solo entre cobros).</summary>
    public bool CanChoosePack => !Waiting;

    /// <summary>Se puede comprobar el saldo ahora mismo.</summary>
    public bool CanCheckBalance => BalanceBefore.HasValue;

    /// <summary>Abre el seguimiento con el saldo leído al abrir el pago.</summary>
    public void Start(int balanceBefore)
    {
        BalanceBefore = balanceBefore;
        Waiting = true;
    }

    /// <summary>Aplica el saldo leído: ¿el abono ha llegado? Solo lo confirma si el saldo subió
    /// respecto al de partida.</summary>
    public bool Check(int balanceNow)
    {
        // Only a strictly higher balance confirms the credit. An equal or lower reading returns
        // false and keeps tracking. Before Start, or after Finish, this is always false.
        if (BalanceBefore is { } before && balanceNow > before)
        {
            Finish();
            return true;
        }
        return false;
    }

    /// <summary>El usuario da el cobro por terminado sin esperar más.</summary>
    public void StopWaiting() => Waiting = false;

    /// <summary>Cierra el seguimiento.</summary>
    public void Finish()
    {
        // Clearing the baseline turns CanCheckBalance off until the next Start. StopWaiting keeps
        // it, so checks still work after the user stops waiting.
        BalanceBefore = null;
        Waiting = false;
    }
}
