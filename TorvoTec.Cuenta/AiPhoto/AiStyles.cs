namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>Un superhéroe del catálogo, tal como lo publica el backend.</summary>
public sealed record AiStylePreset(string Id, string Name, string Category, string ThumbnailUrl);

/// <summary>Combinación tema + acabado aprobada, tal como la publica el backend.</summary>
public sealed record AiStyleCombo(string Id, string ThemeId, string FinishId, string Name, string ThumbnailUrl);

/// <summary>Estilo propio que la organización define para un evento concreto, con su
/// prompt.</summary>
public sealed record AiCustomStyle(string Id, long EventId, string Name, string Prompt);

/// <summary>Regalo de bienvenida en monedas: si ya se reclamó y la cantidad.</summary>
public sealed record AiWelcomeGift(bool Claimed, int Amount);
