/*
 * Adds mods to a harness from manifests, from manifest files next to the test assembly, and from a
 * release folder, and checks when each one loads and why a load is refused. Mods added before the
 * first step are staged and load at that step, with dependencies first. Mods added later load at
 * once, and a refusal throws a ModLoadException that carries the loader's reason. Each mod is
 * copied into its own folder, and when loading from a release folder some build and Kiln files are
 * left out.
 */
using System.Text.Json.Nodes;
using TestMods;
using Xunit;

namespace Kiln.TestKit.Tests;

/// <summary>Adding mods: manifests, staging, hot loads, dependencies and refusals.</summary>
public sealed class LoadingTests
{
    [Fact]
    public void StagedModsLoadAtTheFirstStepDependenciesFirstAndLaterOnesAtOnce()
    {
        using var harness = new KilnHarness();
        // a-user is added before its dependency z-base. The loaded order below shows the loader
        // sorts by dependency, not by the order mods were added.
        var user = harness.Load<HelloMod>(new ModManifest("a-user").DependsOn("z-base", "^1.2"));
        harness.Load<HelloMod>(new ModManifest("z-base") { Version = "1.4.0" });
        // Until the first step a staged mod is only Missing.
        Assert.Equal(ModState.Missing, user.State);
        harness.Step();
        Assert.Equal(["hello from z-base", "hello from a-user"], harness.Logs.Where(l => l.ModId is not null).Select(l => l.Text));
        Assert.Equal(ModState.Loaded, user.State);
        Assert.Null(user.Error);
        Assert.Equal("a-user", user.Info.Id);
        Assert.Equal("a-user", user.Context.Info.Id);
        Assert.IsAssignableFrom<Mod>(user.Instance);
        Assert.True(File.Exists(Path.Combine(user.Folder, "TestMods.dll")));

        // Once the server has stepped, Load loads the mod right away and it has already logged.
        var late = harness.Load<HelloMod>(new ModManifest("late"));
        Assert.Equal(ModState.Loaded, late.State);
        Assert.True(harness.HasLog("hello from late", "late"));
    }

    [Fact]
    public void StagedFailureThrowsAtTheFirstStep()
    {
        using var harness = new KilnHarness();
        var mod = harness.Load<HelloMod>(new ModManifest("orphan").DependsOn("absent"));
        // A staged failure only shows when the first step runs, and it carries the mod's id.
        var error = Assert.Throws<ModLoadException>(() => harness.Step());
        Assert.Equal("orphan", error.ModId);
        Assert.Equal(ModState.Failed, mod.State);
        Assert.Contains("needs mod absent *, which is missing", error.Message);
        // Reported once: the next step goes on.
        harness.Step();
    }

    /// <summary>
    /// Pairs each refused mod id with text expected in the loader's reason. The switch in the test
    /// below builds the manifest that causes each refusal.
    /// </summary>
    public static TheoryData<string, string> Refusals => new()
    {
        { "old-base", "needs mod base ^2, but base 1.0.0 is loaded" },
        { "api", "ApiVersionMismatch" },
        { "feature", "needs features sky.snow, weather, unavailable (sky.snow is unavailable: no service or feature of this name is known in this process. weather is unavailable" },
        { "client", "it is a client mod and this loader is for the server side" },
        { "no-type", "entry type TestMods.Nope is not a mod type in TestMods.dll" },
        { "broken", "OnLoad threw InvalidOperationException: cannot start" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void HotLoadRefusalsThrowWithTheLoadersReason(string id, string reason)
    {
        using var harness = new KilnHarness();
        // A base mod at the default version 1.0.0 is loaded first so that old-base's ^2
        // requirement has something to fail against.
        harness.Load<HelloMod>(new ModManifest("base"));
        harness.Step();
        var manifest = new ModManifest(id);
        switch (id)
        {
            case "old-base": manifest.DependsOn("base", "^2"); break;
            case "api": manifest.ApiVersion = "0.9"; break;
            case "feature": manifest.Requires("sky.snow", "weather"); break;
            case "client": manifest.Side = ModSide.Client; break;
            case "no-type": manifest.Set("entryType", "TestMods.Nope"); break;
        }
        // Only "broken" uses BrokenMod, whose OnLoad throws. Every other case loads HelloMod with
        // a faulty manifest.
        var error = id == "broken"
            ? Assert.Throws<ModLoadException>(() => harness.Load<BrokenMod>(manifest))
            : Assert.Throws<ModLoadException>(() => harness.Load<HelloMod>(manifest));
        Assert.Contains(reason, error.Reason);
        // The refused mod stays known to the harness under its id, in the Failed state.
        Assert.Equal(ModState.Failed, harness.Mod(id).State);
    }

    [Fact]
    public void VersionsThatDifferOnlyByMissingZeroPartsMatch()
    {
        using var harness = new KilnHarness();
        harness.Load<HelloMod>(new ModManifest("zeta") { Version = "2.1.0" });
        harness.Step();
        // The dependency asks for 2.1 while zeta is 2.1.0; the missing zero part still counts as a
        // match.
        Assert.Equal(ModState.Loaded, harness.Load<HelloMod>(new ModManifest("user").DependsOn("zeta", "2.1")).State);
    }

    [Fact]
    public void LoadWithoutAManifestReadsThePerModFileThenTheSharedOne()
    {
        // The manifest files are written into the test's own output folder, next to TestMods.dll,
        // where Load without a manifest looks for them.
        var bin = Path.GetDirectoryName(typeof(HelloMod).Assembly.Location)!;
        var perMod = Path.Combine(bin, "TestMods.kiln.mod.json");
        var shared = Path.Combine(bin, "kiln.mod.json");
        var locales = Path.Combine(bin, "locales");
        try
        {
            using var harness = new KilnHarness();
            // With neither manifest file present, Load has nothing to read.
            Assert.Throws<FileNotFoundException>(() => harness.Load<HelloMod>());
            File.WriteAllText(perMod, """{ "id": "per-mod", "apiVersion": "1.0", "entryType": "TestMods.HelloMod" }""");
            // The per-mod file, named after the assembly, gives the id.
            Assert.Equal("per-mod", harness.Load<HelloMod>().Id);
            File.Delete(perMod);
            // The shared file names only the entry assembly; the entry type is filled in from the
            // type argument, as the written manifest shows below.
            File.WriteAllText(shared, """{ "id": "shared", "apiVersion": "1.0", "entryAssembly": "TestMods.dll" }""");
            Directory.CreateDirectory(locales);
            File.WriteAllText(Path.Combine(locales, "en-us.json"), "{}");
            var mod = harness.Load<HelloMod>();
            Assert.Equal("shared", mod.Id);
            // The locales folder next to the assembly is copied into the mod's folder.
            Assert.True(File.Exists(Path.Combine(mod.Folder, "locales", "en-us.json")));
            var written = JsonNode.Parse(File.ReadAllText(Path.Combine(mod.Folder, "kiln.mod.json")))!;
            Assert.Equal("TestMods.HelloMod", written["entryType"]!.ToString());
            harness.Step();
            Assert.True(harness.HasLog("hello from shared"));
        }
        finally
        {
            // The files are written into the shared output folder, so they are removed even when
            // an assertion fails; otherwise later Load calls would pick them up.
            File.Delete(perMod);
            File.Delete(shared);
            if (Directory.Exists(locales)) Directory.Delete(locales, recursive: true);
        }
    }

    [Fact]
    public void LoadFolderCopiesAReleaseButItsBuildFilesAndUnnamedKilnFiles()
    {
        var release = Directory.CreateTempSubdirectory("kiln-release-").FullName;
        try
        {
            File.Copy(typeof(HelloMod).Assembly.Location, Path.Combine(release, "TestMods.dll"));
            File.WriteAllText(Path.Combine(release, "kiln.mod.json"),
                """{ "id": "release", "apiVersion": "1.0", "entryAssembly": "TestMods.dll", "entryType": "TestMods.HelloMod", "exports": ["Kiln.Shared.dll"] }""");
            // These are empty placeholder files, there only so the test can see which of them get
            // copied.
            foreach (var file in new[] { "TestMods.deps.json", "TestMods.runtimeconfig.json", "Kiln.Api.dll", "Kiln.Shared.dll", "notes.txt" })
                File.WriteAllText(Path.Combine(release, file), "");
            Directory.CreateDirectory(Path.Combine(release, "lib"));
            File.WriteAllText(Path.Combine(release, "lib", "Kiln.Deep.dll"), "");

            using var harness = new KilnHarness();
            var mod = harness.LoadFolder(release);
            // An ordinal sort puts capitals before lowercase, which fixes the expected order
            // below.
            var copied = Directory.EnumerateFiles(mod.Folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(mod.Folder, f)).Order(StringComparer.Ordinal);
            // The deps.json, runtimeconfig.json and Kiln.Api.dll files are left out.
            // Kiln.Shared.dll is copied because the manifest exports it, and lib/Kiln.Deep.dll and
            // notes.txt are copied as well.
            Assert.Equal(["Kiln.Shared.dll", "TestMods.dll", "kiln.mod.json", Path.Combine("lib", "Kiln.Deep.dll"), "notes.txt"], copied);
            harness.Step();
            Assert.Equal(ModState.Loaded, mod.State);
        }
        finally
        {
            Directory.Delete(release, recursive: true);
        }
    }
}
