/*
 * Coin price with free-trial counts that default to zero.
 */
namespace TorvoTec.Cuenta.AiPhoto;

public sealed record AiPrice(int Coins, int FreeTrials = 0, int FreeTrialsRemaining = 0);
