/*
 * Defines the [KilnTest] methods a mod-hosted run discovers: passing, throwing, awaiting, timing
 * out, offline services and features, a duplicated name and a body that never returns. Blocks,
 * AfterBlocks, LooksOnce and LooksAgain carry Order 1 to 4. MissCache's static fields keep state
 * between its two tests, so LooksAgain checks the lookup counts after LooksOnce.
 */
using Kiln;
using Kiln.Testing;

namespace SuiteMods;

/// <summary>A mod whose [KilnTest] tests pass, fail, await, time out, ask for what is offline, and (as "blocker") block.</summary>
public sealed class SuiteMod : Mod
{
    public override void OnLoad(ModContext context)
    {
    }
}

public static class Suite
{
    [KilnTest]
    public static void Passes()
    {
    }

    [KilnTest]
    public static void Fails() => throw new InvalidOperationException("expected failure");

    [KilnTest]
    public static async Task AwaitsAcrossSteps()
    {
        // Captures the mod id before yielding, so the check after the await fails if the
        // continuation resumes under another mod or none.
        var before = HostAccess.Current!.Info.Id;
        await Task.Yield();
        if (HostAccess.Current?.Info.Id != before) throw new InvalidOperationException("resumed outside the mod");
    }

    [KilnTest]
    public static void AsksForAService()
    {
        // Passes only when the kiln.chat lookup returns 0.
        if (Services.Get("kiln.chat", 1) != 0) throw new InvalidOperationException("kiln.chat is faked");
    }

    [KilnTest]
    public static void AsksForAFeatureAndFails()
    {
        if (!Game.HasFeature("weather.rain")) throw new InvalidOperationException("no rain");
    }

    [KilnTest]
    public static void NeedsChat() => throw new KilnUnavailableException("kiln.chat");

    /// <summary>
    /// Two tests share the name twice, one passing and one failing.
    /// </summary>
    [KilnTest(Name = "twice")]
    public static void TwicePasses()
    {
    }

    [KilnTest(Name = "twice")]
    public static void TwiceFails() => throw new InvalidOperationException("second of two");

    /// <summary>
    /// The TaskCompletionSource is never completed, so only the 1 s timeout can end this test.
    /// </summary>
    [KilnTest(TimeoutSeconds = 1)]
    public static Task TimesOut() => new TaskCompletionSource().Task;

    /// <summary>Blocks the tick thread when the mod's id is "blocker".</summary>
    [KilnTest(Order = 1, TimeoutSeconds = 1)]
    public static void Blocks()
    {
        // Sleeps forever on the tick thread; under any other id it returns at once.
        if (HostAccess.Current!.Info.Id == "blocker") Thread.Sleep(Timeout.Infinite);
    }

    [KilnTest(Order = 2)]
    public static void AfterBlocks()
    {
    }
}

/// <summary>Caches missed service lookups, as a mod's native binding does, in a data pointer and a function pointer; Found caches one that resolved.</summary>
public static unsafe class MissCache
{
    /// <summary>
    /// Counts the lookups Look makes across both tests.
    /// </summary>
    private static int _asked;
    private static byte* _table;
    private static bool _looked;
    private static delegate* unmanaged<int, int> _spawn;
    private static bool _spawnTried;

    /// <summary>
    /// Found.Look runs first on each call. Each pointer has its own flag, set before its lookup, so
    /// a lookup returning 0 is never retried.
    /// </summary>
    private static void Look()
    {
        Found.Look();
        if (!_spawnTried)
        {
            _spawnTried = true;
            _asked++;
            _spawn = (delegate* unmanaged<int, int>)Services.Get("kiln.items", 1);
        }
        if (_looked) return;
        _looked = true;
        _asked++;
        _table = (byte*)Services.Get("kiln.items", 1);
    }

    [KilnTest(Order = 3)]
    public static void LooksOnce() => Look();

    [KilnTest(Order = 4)]
    public static void LooksAgain()
    {
        Look();
        // The message carries both counts, so a failure shows how many lookups each class made.
        if (_asked != 4 || Found.Asked != 1) throw new InvalidOperationException($"asked {_asked} time(s), found {Found.Asked}");
    }

    private static class Found
    {
        /// <summary>
        /// Counts Found's lookups; LooksAgain expects exactly one.
        /// </summary>
        public static int Asked;
        private static delegate* unmanaged<int, int> _players;
        private static bool _playersTried;

        public static void Look()
        {
            if (_playersTried) return;
            _playersTried = true;
            Asked++;
            _players = (delegate* unmanaged<int, int>)Services.Get("kiln.players", 1);
        }
    }
}
