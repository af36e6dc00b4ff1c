namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>
/// O resultado de uma operação de IA: <c>Ok</c> com o valor ou <c>Fail</c> com a
/// causa.
/// </summary>
/// <param name="Value">O valor quando a operação deu certo; <c>null</c> em falha.</param>
/// <param name="Failure">A causa do insucesso; <see cref="AiFailure.None"/> em sucesso.</param>
/// <param name="Reason">Explicação técnica para depuração.</param>
public sealed record AiResult<T>(T? Value, AiFailure Failure, string? Reason)
{
    /// <summary>Sucesso com o valor calculado.</summary>
    public static AiResult<T> Ok(T value) => new(value, AiFailure.None, null);

    /// <summary>Falha com a causa e a explicação técnica.</summary>
    public static AiResult<T> Fail(AiFailure failure, string reason) =>
        new(default, failure, reason);

    /// <summary>
    /// <c>true</c> quando a operação deu certo.
    /// </summary>
    public bool Success => Failure == AiFailure.None;
}
