namespace Kiln.TestKit;

using System.Text.Json;
using System.Text.Json.Nodes;
using global::Kiln;

/// <summary>
/// A manifest built as data.
/// </summary>
public sealed class ModManifest
{
    private readonly List<(string Id, string Range, bool Optional)> _dependencies = [];
    private readonly List<string> _features = [];
    private readonly List<string> _exports = [];
    private readonly Dictionary<string, JsonNode> _extra = new(StringComparer.Ordinal);

    public ModManifest(string id)
    {
        // An empty id would write a manifest with no usable identity, so it is refused at
        // construction.
        ArgumentException.ThrowIfNullOrEmpty(id);
        Id = id;
    }

    public string Id { get; }

    public string Name { get; set; }

    public string Version { get; set; } = "1.0.0";

    /// <summary>Set a different value to make the loader refuse it with <c>ApiVersionMismatch</c>.</summary>
    public string ApiVersion { get; set; } = Mods.RuntimeApiVersion;

    public ModSide Side { get; set; }

    public bool Advanced { get; set; }

    public string LocalesDirectory { get; set; }

    /// <summary>A dependency the mod declares, at the ranges the resolver matches against.</summary>
    public ModManifest DependsOn(string id, string versionRange = "*", bool optional = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        // Duplicate ids are not merged; in the output the later entry replaces the earlier one
        // under the same key.
        _dependencies.Add((id, versionRange, optional));
        return this;
    }

    public ModManifest Requires(params string[] features)
    {
        // Features and exports are appended as given, and duplicates are kept.
        _features.AddRange(features);
        return this;
    }

    public ModManifest Exports(params string[] files)
    {
        _exports.AddRange(files);
        return this;
    }

    /// <summary>A field the fluent surface has no name for — the rare ones, without the ceremony.</summary>
    public ModManifest Set(string key, JsonNode value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // A repeated key replaces the earlier value; a null value is stored and later written as
        // JSON null.
        _extra[key] = value;
        return this;
    }

    /// <summary>
    /// The manifest document the harness writes — keys ordered for a reader, else exactly as the data
    /// declared them.
    /// </summary>
    public string ToJson(string entryAssembly, string entryType)
    {
        // These keys are always written; a null Name falls back to the id.
        JsonObject root = new()
        {
            ["id"] = Id,
            ["name"] = Name ?? Id,
            ["version"] = Version,
            ["apiVersion"] = ApiVersion,
            ["entryAssembly"] = entryAssembly,
            ["side"] = Side.ToString().ToLowerInvariant(),
        };
        // Optional keys are left out when empty, so a default manifest stays minimal.
        if (entryType is not null)
            root["entryType"] = entryType;
        if (_dependencies.Count > 0)
        {
            JsonObject deps = new();
            // Each dependency becomes {"version": range, "optional": bool}; for example
            // DependsOn("core", "^2") gives "core": {"version": "^2", "optional": false}.
            foreach ((string id, string range, bool optional) in _dependencies)
                deps[id] = new JsonObject { ["version"] = range, ["optional"] = optional };
            root["dependencies"] = deps;
        }
        if (_features.Count > 0)
            root["features"] = new JsonArray(_features.Select(f => (JsonNode)f).ToArray());
        if (_exports.Count > 0)
            root["exports"] = new JsonArray(_exports.Select(f => (JsonNode)f).ToArray());
        // Only written when true; false is expressed by leaving the key out.
        if (Advanced)
            root["advanced"] = true;
        // Last: a test that names a key owns the value it names.
        foreach ((string key, JsonNode value) in _extra)
            root[key] = value?.DeepClone();
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
