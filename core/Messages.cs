namespace Lannora.Core;

public sealed record Request(string Command, string? Strategy = null);

// ExitCode is set only when the engine died, so the app can tell why it did not start.
public sealed record Reply(bool Ok, string State, string Code, int? ExitCode = null);
