/*
 * Builds, once and on first read, the list of rows that says how each area of the testing stack is
 * answered under the harness. Build fills one list through three adders in a fixed order (core,
 * fakes, runner). It then appends an Unavailable row for each service name that no earlier row
 * lists among its capabilities. The result is cached by a Lazy built with its default thread-safe
 * mode, so concurrent first reads run Build once. If Build throws, that Lazy keeps and rethrows
 * the same exception.
 */
namespace Kiln.TestKit;

/// <summary>
/// What the testing stack covers with <see cref="KilnHarness"/>: every row names the areas, says how
/// real the answer is and why, and is the place to look when a mod's question is not answered in a
/// test. Kept next to the kit's own code so the fakes and the note change together; a grep of
/// <c>Row</c> call sites is the inventory of recording fakes, fixtures and real-code seams.
/// </summary>
public static class Coverage
{
    /// <summary>
    /// Every read after the first returns the same cached list instance, so rows are not rebuilt
    /// per call.
    /// </summary>
    public static IReadOnlyList<CoverageRow> All => Rows.Value;

    /// <summary>
    /// Build runs on the first access to All, not at type initialization.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CoverageRow>> Rows = new(Build);

    private static IReadOnlyList<CoverageRow> Build()
    {
        // Rows keep insertion order: core areas first, then fakes, then the runner, then the
        // generated offline rows.
        List<CoverageRow> rows = [];
        // Only rows that pass capability names affect the offline fallback below; rows called with
        // no names list an empty array.
        AddCore(rows);
        AddFakes(rows);
        AddRunner(rows);

        // Every known service is a named row: one whose fake lands later still says offline
        HashSet<string> covered = rows.SelectMany(r => r.Capabilities).ToHashSet(StringComparer.Ordinal);
        // Sorting ordinally makes the appended offline rows come out in the same order whatever
        // order ServiceNames.All yields. For example, "tick", "kiln.players", "kiln.saves" and
        // "kiln.net" are named above and so are skipped here; any other name gets its own row.
        foreach (string name in ServiceNames.All.Order(StringComparer.Ordinal))
            if (!covered.Contains(name))
                rows.Add(new CoverageRow(name, CoverageKind.Unavailable, [ name ], "no fake: the service finds no native table, so its own Available is false and its row says offline"));

        // The caller gets the list typed as IReadOnlyList.
        return rows;
    }

    private static void AddCore(List<CoverageRow> rows)
    {
        // Local shorthands for the kinds used in these rows; they are compile-time constants, so
        // the rows carry the plain enum values.
        const CoverageKind Real = CoverageKind.Real;
        const CoverageKind Off = CoverageKind.Unavailable;
        Row("Mod loading and reload", Real, "Kiln.Host's loader: kiln.mod.json, the resolver, a collectible load context per mod, hot load, unload and the reload cascade; Unload and Reload check that the old load context was collected");
        Row("Lifecycle", Real, "OnLoad in dependency order, ModsLoaded, ServerStarting, ServerStarted (at the first step, or after the test's world-running line), ServerStopping, OnUnload in reverse order; Lifecycle.Phase and StartedAtStep");
        // The "tick" capability is the only one in the core rows, so no generic offline row is
        // added for that service.
        Row("Ticks", Real, "Tick.Pre and Tick.Post in Kiln.Host's order; virtual time (40.8 ms and 2 to 3 clock units a step, no sleeping): Environment.TickCount64 and DateTime.UtcNow stay real time", "tick");
        Row("Events", Real, "Kiln.Api's event bus: [Subscribe], Events.On, Post, Enqueue, priorities and cancel; a mod's handlers go with its unload");
        Row("Scheduler and await", Real, "Scheduler.Post from any thread, await Scheduler.NextTick, the mod's synchronization context; Game.IsTickThread is true on the harness's tick thread only, so tick-thread API from a worker throws as in the game");
        Row("Config (global)", Real, "Config.Register of every kind (common, server, client): files in the temp kiln/config, edits on disk reach the change handlers (file watcher: pace steps in real time), bad files are refused and the values kept");
        Row("Commands (console)", Real, "Kiln.Chat's command registry: [Command] methods, typed trees, help, permission levels; RunCommand as the console returns the reply lines. Chat itself (kiln.chat) is not faked: players' chat lines never arrive");
        Row("Inter-mod messages", Real, "Mods.Send between loaded mods, delivered at the next step before the receiver's Pre, dropped with an unloaded sender");
        Row("Locale files", Real, "a mod's locales/<language>.json, the lookup order and fallbacks; KilnHarness.Language switches the game's language (a dedicated server says en-us)");
        Row("Fault policy", Real, "Kiln.Host's fault policy (5 faults in 60 s of virtual time disable a mod, ModDisabledEvent, a crash report in the temp folder); by default the harness call during which a mod faulted throws");
        Row("Game log lines", Real, "ModContext.GameLog handlers and the lifecycle's watch run as in the game, on lines the test writes (KilnHarness.GameLog): the game writes none");
        // Marked Unavailable with no capability names, so it describes a default answer and does
        // not stand in for any service name.
        Row("Game features", Off, "Game.HasFeature is false for every game feature (sigdb) unless the test overrides it; an override changes the answer only, nothing behind the feature is faked");
        Row("Tests.RunAsync", Off, "Kiln.Testing's Tests.RunAsync from mod code says \"Kiln.Host is not running\" offline");

        // The parameters take the note before the capabilities, while CoverageRow takes
        // capabilities before the note, so the local function swaps them. With no trailing names,
        // capabilities is an empty array.
        void Row(string area, CoverageKind kind, string note, params string[] capabilities) =>
            rows.Add(new CoverageRow(area, kind, capabilities, note));
    }

    private static void AddFakes(List<CoverageRow> rows)
    {
        const CoverageKind Real = CoverageKind.Real;
        const CoverageKind Fake = CoverageKind.RecordingFake;
        const CoverageKind Off = CoverageKind.Unavailable;
        // Naming kiln.players here keeps the fallback loop from adding a second, offline row for
        // the same service.
        Row("Players", Fake, "Kiln.Players' own code on the kit's kiln.players: KilnHarness.Players.Join/Leave take effect at the next step (Players.All, Find, Joined/Left, PlayerJoinedEvent/PlayerLeftEvent); entity slot + 1, Steam id, admin bit, user-group rights, the test's positions; 16 slots. Unavailable: raw records, the game-log replay, the position probe for non-players, native subscribers", "kiln.players");
        Row("Commands as a player, permissions", Real, "Kiln.Chat's Commands.Execute with a fake player as source (KilnHarness.RunCommand(player, line)) and Kiln.Permissions' real rules on permissions.json and enshrouded_server.json in the temp folder (WritePermissions, WriteServerConfig); @p and player names resolve against the fake players. Replies come back in the result, chat is not faked");
        Row("Saved data (WorldData, PlayerData)", Fake, "Kiln.Saves' store on the kit's kiln.saves: a world id and revision per server folder, the save cycle on the steps (WorldSaving, staged generation, WorldSaved), the game's autosave (30 s virtual), player-left and shutdown saves; a harness on the same folder reads the last save (KilnHarness.Kill: no shutdown save). Unavailable: backups, the world file's path, the snapshot stage, a client's hosted world", "kiln.saves");
        // kiln.saves is named again here; covered is a set, so the repeat changes nothing and only
        // marks the service once.
        Row("EntityData", Fake, "on player entities: stored as PlayerData under the fake player's Steam id. On every other entity unavailable (EntityData.Available is false: it needs kiln.spawn, which is not faked before dev.27's fake world)", "kiln.saves");
        // Real but with no capability names, so it does not cover kiln.saves by itself; the rows
        // above do that.
        Row("Config (per world)", Real, "Mod.WorldConfig<T>() binds to the harness world's folder (kiln/data/worlds/<id>/config) through Kiln.Saves and differs between world ids");
        // Listed as Unavailable with its own note, which replaces the generic fallback text for
        // kiln.net.
        Row("kiln.net", Off, "no fake: a true pair is a client hosting its world (a kiln.client fake, a client-side harness, a client tick) and shares one channel registry, so no handshake refusal could be tested; Kiln.Network reports itself unavailable", "kiln.net");

        // Local functions are scoped to their method, so each adder declares its own Row helper.
        void Row(string area, CoverageKind kind, string note, params string[] capabilities) =>
            rows.Add(new CoverageRow(area, kind, capabilities, note));
    }

    private static void AddRunner(List<CoverageRow> rows)
    {
        // The empty collection expression gives this row no capability names, so it never
        // suppresses a fallback row.
        rows.Add(new CoverageRow("[KilnTest] tests", CoverageKind.Real,
            [],
            "Kiln.Testing's own runner, started test by test through Kiln.Host (KilnHarness.RunTest, KilnTestSession, the xunit KilnTestSuite): same order, timeouts and results as in a server. Offline a passing body that asked for an unfaked service or a feature that is off is skipped with the names; failed bodies and timeouts remain failures with the names. A test that blocks the tick thread is stopped by the watchdog and reported as a timeout with the stack where it blocked"));
    }
}
