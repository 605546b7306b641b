// Stand-in for the host's Kiln.Host (the host is not here; see README.md): what the loader is
// handed, its fault policy and crash reports.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Kiln.Host;

/// <summary>What the host program gives its mod manager: owners and the host's own log.</summary>
public interface IHostServices
{
    ulong OwnerCreate(string id);
    void OwnerRevoke(ulong owner);
    void Log(LogLevel level, string text);
}

public sealed record KilnBuild(string Version)
{
    public static KilnBuild Of(Assembly assembly) => new(
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? assembly.GetName().Version?.ToString() ?? "0.0.0");
}

/// <summary>Limit faults of one mod inside WindowSeconds of Clock disable it.</summary>
public sealed class FaultPolicy
{
    public int Limit { get; init; } = 5;
    public double WindowSeconds { get; init; } = 60;
    public Func<double> Clock { get; init; } = () => Environment.TickCount64 / 1000.0;
}

public sealed class ModManagerOptions
{
    public ModSide Side { get; init; } = ModSide.Server;
    public string KilnVersion { get; init; } = "";
    public KilnBuild? KilnBuild { get; init; }
    public Func<string, bool> HasFeature { get; init; } = _ => false;
    public FaultPolicy Faults { get; init; } = new();
    public CrashReports? CrashReports { get; init; }
    public string? StateFile { get; init; }
    public string? ModsJsonFile { get; init; }
    public string? TestResultsDirectory { get; init; }
    public TimeSpan TestTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

public enum ModOperation { Load, Unload, Reload }

public sealed record ModOperationResult(bool Ok, string Message);

/// <summary>Writes one report for a mod the fault policy disabled.</summary>
public sealed class CrashReports(string dir, string logFile, Func<string> systemReport, Func<string> describeMods, Action<LogLevel, string> log)
{
    public string Write(string modId, string reason)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{modId}.txt");
        File.WriteAllText(path, $"Kiln crash report: mod {modId} was disabled\n{reason}\n\n== System ==\n{systemReport()}\n"
            + $"== Mods ==\n{describeMods()}\n\n== Log, last lines ==\n{Tail()}\n");
        log(LogLevel.Warning, $"crash report for {modId} written to {path}");
        return path;
    }

    private string Tail()
    {
        try
        {
            using var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var lines = reader.ReadToEnd().Split('\n');
            return string.Join("\n", lines.TakeLast(40));
        }
        catch (IOException ex)
        {
            return "(the log could not be read: " + ex.Message + ")";
        }
    }
}

/// <summary>A mod's kiln.mod.json as the loader reads it.</summary>
public sealed class Manifest
{
    public required string Id { get; init; }
    public string Version { get; init; } = "0.0.0";
    public string? ApiVersion { get; init; }
    public required string EntryAssembly { get; init; }
    public string? EntryType { get; init; }
    public ModSide Side { get; init; }
    public IReadOnlyDictionary<string, (string Range, bool Optional)> Dependencies { get; init; } = new Dictionary<string, (string, bool)>();
    public IReadOnlyList<string> Features { get; init; } = [];
    public TestsSection? Tests { get; init; }

    public sealed record TestsSection(int TimeoutSeconds);

    /// <summary>Read a mod folder's kiln.mod.json; InvalidDataException says what is wrong with it.</summary>
    internal static Manifest Read(string folder)
    {
        var path = Path.Combine(folder, "kiln.mod.json");
        if (!File.Exists(path)) throw new InvalidDataException("no kiln.mod.json in " + folder);
        JsonObject json;
        try
        {
            json = JsonNode.Parse(File.ReadAllText(path), documentOptions: new()
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            }) as JsonObject ?? throw new InvalidDataException("kiln.mod.json is not one JSON object");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("kiln.mod.json is not valid JSON: " + ex.Message);
        }
        string? Text(string key) => json[key]?.ToString();
        var dependencies = new Dictionary<string, (string, bool)>(StringComparer.Ordinal);
        if (json["dependencies"] is JsonObject deps)
            foreach (var (id, value) in deps)
                dependencies[id] = (value?["version"]?.ToString() ?? "*", value?["optional"]?.GetValue<bool>() ?? false);
        var side = Text("side") ?? "both";
        return new Manifest
        {
            Id = Text("id") is { Length: > 0 } id2 ? id2 : Path.GetFileName(folder),
            Version = Text("version") ?? "0.0.0",
            ApiVersion = Text("apiVersion"),
            EntryAssembly = Text("entryAssembly") ?? throw new InvalidDataException("kiln.mod.json names no entryAssembly"),
            EntryType = Text("entryType"),
            Side = Enum.TryParse<ModSide>(side, ignoreCase: true, out var s) ? s : throw new InvalidDataException("unknown side " + side),
            Dependencies = dependencies,
            Features = json["features"] is JsonArray f ? f.Select(x => x!.ToString()).ToArray() : [],
            Tests = json["tests"]?["timeoutSeconds"] is { } t ? new TestsSection(t.GetValue<int>()) : null,
        };
    }

    /// <summary>Whether a version matches a range: "*", an exact version, "^x" (same major, at least x) or ">=x".</summary>
    internal static bool Satisfies(string version, string range)
    {
        if (range is "*" or "") return true;
        if (Parse(version) is not { } have) return false;
        if (range.StartsWith(">=", StringComparison.Ordinal)) return Parse(range[2..]) is { } min && have >= min;
        if (range.StartsWith('^')) return Parse(range[1..]) is { } from && have.Major == from.Major && have >= from;
        return Parse(range) is { } exact && have == exact;
    }

    /// <summary>Missing parts read as 0: "2", "2.0" and "2.0.0" are equal.</summary>
    private static System.Version? Parse(string text)
        => System.Version.TryParse(text.Contains('.') ? text : text + ".0", out var v) ? new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
}
