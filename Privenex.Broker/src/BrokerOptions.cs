using System.Security.Cryptography;

namespace Privenex.Broker;

/// <summary>
/// Settings for one broker run. Every endpoint is a setting; the grant keys default to the local
/// stand-in key service on 127.0.0.1.
/// </summary>
public sealed record BrokerOptions
{
    public const string SessionFileName = "broker-session.json";

    /// <summary>A fresh pipe name per run; clients learn it from the session file.</summary>
    public string PipeName { get; init; } = "privenex-broker-v1-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));

    /// <summary>Where the session file (pipe name and key) is written.</summary>
    public string SessionDirectory { get; init; } = DefaultSessionDirectory;

    /// <summary>Per-task scratch space; emptied at start.</summary>
    public string WorkDirectory { get; init; } = Path.Combine(Path.GetTempPath(), "privenex-broker-work");

    /// <summary>The longest one adapter call may run, whatever the request's deadline.</summary>
    public TimeSpan MaxActionDuration { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public int MaxInstances { get; init; } = 4;

    /// <summary>The grant-signing key set (JWKS).</summary>
    public Uri JwksUrl { get; init; } = new("http://127.0.0.1:5077/jwks.json");

    public string Issuer { get; init; } = "grant-service";
    public string Audience { get; init; } = "broker";

    /// <summary>Run the adapters on the stand-in desktop and in-memory Excel instead of Windows.</summary>
    public bool Mock { get; init; }

    /// <summary>With <see cref="Mock"/>: the directory the stand-in desktop maps known folders under.</summary>
    public string? DesktopRoot { get; init; }

    public static string DefaultDesktopRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PRIVENEX", "standin-desktop");

    public string SessionFilePath => Path.Combine(SessionDirectory, SessionFileName);

    public static string DefaultSessionDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PRIVENEX", "broker");

    /// <summary>Reads <c>--mock</c>, <c>--jwks-url U</c>, <c>--session-dir D</c>, <c>--work-dir D</c>,
    /// <c>--pipe-name N</c>, <c>--desktop-root D</c>, <c>--max-action-seconds S</c>.</summary>
    public static BrokerOptions Parse(string[] args)
    {
        var o = new BrokerOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            o = args[i] switch
            {
                "--mock" => o with { Mock = true },
                "--jwks-url" => o with { JwksUrl = new Uri(Next()) },
                "--session-dir" => o with { SessionDirectory = Next() },
                "--work-dir" => o with { WorkDirectory = Next() },
                "--pipe-name" => o with { PipeName = Next() },
                "--desktop-root" => o with { DesktopRoot = Next() },
                "--max-action-seconds" => o with { MaxActionDuration = TimeSpan.FromSeconds(int.Parse(Next())) },
                _ => throw new ArgumentException($"Unknown option {args[i]}."),
            };
        }
        return o;
    }
}
