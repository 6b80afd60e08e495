namespace LedMirror;

/// <summary>
/// A signed-in cloud account: Owner is the user id, Token the bearer token of this device.
/// </summary>
public sealed record LoginSession(string Owner, string Email, string Token);
