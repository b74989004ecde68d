namespace Lannora.Core;

public sealed record Strategy(string[] Arguments);

// The app names a strategy; only the broker turns it into the engine's command line, so the app cannot pass the
// elevated engine arbitrary arguments.
public static class Catalog
{
    private static readonly Dictionary<string, Strategy> strategies = new()
    {
        ["split"] = new(["--wf-tcp-out=80,443", "--filter-tcp=80,443", "--lua-desync=multisplit:pos=1"]),
        ["fake"] = new(["--wf-tcp-out=443", "--filter-tcp=443", "--lua-desync=fake:blob=fake_default_tls:tcp_md5",
            "--lua-desync=multisplit:pos=midsld"]),
    };

    public static Strategy Get(string name) =>
        strategies.TryGetValue(name, out var strategy) ? strategy : throw new KeyNotFoundException("UNKNOWN_STRATEGY");
}
