using System.Collections;
using System.Reflection;

namespace Kiln.TestKit;

/// <summary>
/// Resets the in-process `Kiln.Saves` service between harnesses. One process runs many
/// harnesses and the service has no reset of its own, so before each harness the kit finds the
/// assembly by name and uses reflection on `Kiln.SavesRuntime` and `Kiln.SavesNative` to put
/// them back where a fresh process starts: the store's world closed and the store open again,
/// the runtime fields cleared and no request recorded. A missing member throws. The assembly
/// not being loaded at all is the common case and not an error.
/// </summary>
internal static class SavesReset
{
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static readonly string[] RuntimeFields =
    [
        "_shutdownAnnounced", "_loadedEventSeen", "_worldFile", "_savingSeq", "_snapshotSeq",
        "_savingRevision"
    ];

    internal sealed record Members(
        Type Runtime, FieldInfo Store, FieldInfo Requests, FieldInfo[] Flags,
        MethodInfo CloseWorld, FieldInfo Closed, FieldInfo State, FieldInfo Looked);

    internal static Members Resolve(Assembly saves)
    {
        var runtime = saves.GetType("Kiln.SavesRuntime") ?? throw Missing("type Kiln.SavesRuntime");
        var store = runtime.GetField("Store", Static) ?? throw Missing("SavesRuntime.Store");
        var requests = runtime.GetField("Requests", Static) ?? throw Missing("SavesRuntime.Requests");
        if (!typeof(IList).IsAssignableFrom(requests.FieldType))
            throw Missing("SavesRuntime.Requests as a list");
        var flags = RuntimeFields.Select(
            n => runtime.GetField(n, Static) ?? throw Missing("SavesRuntime." + n)).ToArray();
        var closeWorld = store.FieldType.GetMethod("CloseWorld", Instance, [])
            ?? throw Missing("WorldStore.CloseWorld()");
        var closed = store.FieldType.GetField("_closed", Instance) ?? throw Missing("WorldStore._closed");
        if (closed.FieldType != typeof(bool)) throw Missing("WorldStore._closed as a bool");
        // The service's own state value.
        var state = runtime.GetField("_state", Static) ?? throw Missing("SavesRuntime._state");
        if (state.FieldType != typeof(int)) throw Missing("SavesRuntime._state as an int");
        // And the native table's own "already looked for it" flag.
        var nativeClass = saves.GetType("Kiln.SavesNative") ?? throw Missing("type Kiln.SavesNative");
        var looked = nativeClass.GetField("_looked", Static) ?? throw Missing("SavesNative._looked");
        if (looked.FieldType != typeof(bool)) throw Missing("SavesNative._looked as a bool");
        return new Members(runtime, store, requests, flags, closeWorld, closed, state, looked);
    }

    private static InvalidOperationException Missing(string what) => new(
        "Kiln.TestKit cannot reset Kiln.Saves between harnesses: " + what + " is not there any more " +
        "(the kit needs a reset of the service's own)");

    public static void BetweenHarnesses()
    {
        // Only an assembly already loaded counts; the kit never loads Kiln.Saves itself, so a
        // harness that never touched the service skips the reset.
        var saves = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Kiln.Saves");
        // No service loaded yet means nothing to reset, which is not an error.
        if (saves is null) return;
        var m = Resolve(saves);
        // A service left in state 2 while the kit's table is attached: let it look for the
        // table again and put it back to idle.
        if (m.State.GetValue(null) is 2 && KitBackend.Instance.HasTable(FakeTables.SavesService))
        {
            m.Looked.SetValue(null, false);
            m.State.SetValue(null, 0);
        }
        var store = m.Store.GetValue(null) ?? throw Missing("SavesRuntime.Store's value");
        // Closing first and reopening after means the store ends open with no world, whatever the
        // previous harness left.
        m.CloseWorld.Invoke(store, null);          // back to "no world"
        m.Closed.SetValue(store, false);           // and open for the fresh document after load
        foreach (var flag in m.Flags)
            flag.SetValue(null, flag.FieldType.IsValueType ? Activator.CreateInstance(flag.FieldType) : null);
        // A Requests value that is null or not a list leaves nothing to clear.
        if (m.Requests.GetValue(null) is not IList requests) return;
        // Locking on the list itself follows the lock the service is assumed to hold while it adds
        // requests.
        lock (requests) requests.Clear();          // no request recorded
    }
}
