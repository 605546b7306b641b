using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;

namespace Kiln.TestKit;

/// <summary>
/// The cached-miss flags the harness clears between tests: static <c>bool</c>/<c>int</c> fields
/// named <c>_looked</c>, <c>_checked</c>, <c>_tried</c> or <c>_&lt;name&gt;Tried</c>-shaped, on types
/// that also hold writable function-pointer fields.
/// <para>
/// The discovery is dynamic: any type that asks is noted from the stack, and its declaring
/// assembly is scanned once for such flags. A flag is reset only while the pointer fields it
/// pairs with are all still unresolved.
/// </para>
/// </summary>
internal static partial class MissCaches
{
    private static readonly object Lock = new();
    private static readonly HashSet<Type> Askers = [];
    private static readonly HashSet<Assembly> Assemblies = [];
    private static readonly HashSet<Type> Known = [];
    private static readonly List<(FieldInfo Flag, FieldInfo[] Slots)> Sites = [];
    /// <summary>
    /// Set when Note adds a new asker; Rearm rescans only while it is set, so a pass with no new
    /// askers only resets flags.
    /// </summary>
    private static bool _dirty;
    /// <summary>
    /// Group 2 captures the slot name of the suffixed shape: for example "_fooTried" pairs with a
    /// slot "_foo".
    /// </summary>
    [GeneratedRegex("^_(looked|checked|tried)$|^_([A-Za-z0-9]+)(Tried|Looked|Checked)$", RegexOptions.CultureInvariant)]
    private static partial Regex FlagName();

    /// <summary>
    /// Mark the calling type, and the types it is nested in, as ones Kiln's miss caches have been
    /// consulted from.
    /// </summary>
    public static void Note()
    {
        // Skips two frames, this method and its direct caller, then looks at no more than 8 frames
        // for the first type outside the kit.
        var frames = new StackTrace(2, false);
        for (var i = 0; i < frames.FrameCount && i < 8; i++)
        {
            var type = frames.GetFrame(i)?.GetMethod()?.DeclaringType;
            if (type is null || type.Assembly == typeof(MissCaches).Assembly || type.FullName == "Kiln.Services")
            {
                continue; // the kit's own frames and the service layer, not the asker
            }
            lock (Lock)
            {
                // What is noted of a collectible mod goes when its load context unloads, so the
                // kit's cache never keeps an unloaded mod alive.
                if (!Askers.Any(a => a.Assembly == type.Assembly) && AssemblyLoadContext.GetLoadContext(type.Assembly) is { IsCollectible: true } context)
                    context.Unloading += Forget;
                for (var t = type; t is not null; t = t.DeclaringType)
                {
                    // Nested types add their outer types too, since the flag fields can live on an
                    // enclosing type.
                    _dirty |= Askers.Add(t);
                }
            }
            // Only the first frame that qualifies is recorded.
            break;
        }
    }

    public static unsafe void Rearm()
    {
        lock (Lock)
        {
            if (_dirty)
            {
                _dirty = false;
                foreach (var root in Askers)
                {
                    Add(root);
                    // Each asker's assembly is scanned once for further flag fields.
                    if (Assemblies.Add(root.Assembly))
                    {
                        Type[] types;
                        try
                        {
                            types = root.Assembly.GetTypes();
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            // Types that failed to load come back as null entries; the null check
                            // below skips them.
                            types = ex.Types!;
                        }
                        foreach (var type in types)
                        {
                            // Open generic types are skipped because their static fields cannot be
                            // read without type arguments.
                            if (type is not null && type.TypeInitializer == null && !type.ContainsGenericParameters)
                            {
                                Add(type); // types with a static constructor are left to their asker's scan
                            }
                        }
                    }
                }
            }
            // Reset each flag whose pointer fields are all still unresolved.
            foreach (var (flag, slots) in Sites)
            {
                try
                {
                    // A slot holding any non-zero address means the lookup succeeded, so its miss
                    // flag is left as it is. A data pointer boxes as a Pointer, a function pointer as
                    // an IntPtr.
                    if (slots.Any(f => f.GetValue(null) switch { Pointer p => (nint)Pointer.Unbox(p) != 0, nint n => n != 0, _ => false }))
                    {
                        continue; // a slot resolved: the flag is accurate
                    }
                    // A bool flag is reset to false and an int flag to 0, boxed as the field's own
                    // type.
                    flag.SetValue(null, flag.FieldType == typeof(bool) ? (object)false : 0);
                }
                catch (Exception)
                {
                    // A cctor that throws on read, or a moved field: nothing to reset.
                }
            }
        }
    }

    /// <summary>Drop what was noted of the types of an unloading load context.</summary>
    private static void Forget(AssemblyLoadContext context)
    {
        bool Gone(Type t) => AssemblyLoadContext.GetLoadContext(t.Assembly) == context;
        lock (Lock)
        {
            Askers.RemoveWhere(Gone);
            Known.RemoveWhere(Gone);
            Assemblies.RemoveWhere(a => AssemblyLoadContext.GetLoadContext(a) == context);
            Sites.RemoveAll(s => Gone(s.Flag.DeclaringType!));
        }
    }

    private static void Add(Type type)
    {
        // Each type is scanned once; its sites stay in the list for every later Rearm.
        if (!Known.Add(type))
        {
            return;
        }
        FieldInfo[] fields;
        try
        {
            fields = type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        }
        catch (Exception)
        {
            return; // a cctor that throws on read: nothing to reset
        }
        // Writable function-pointer slots, unfiltered by name: a type without any has no miss cache.
        var slots = fields.Where(f => (f.FieldType.IsPointer || f.FieldType.IsFunctionPointer) && !f.IsInitOnly && !f.IsLiteral).ToArray();
        if (slots.Length == 0)
        {
            return;
        }
        foreach (var field in fields)
        {
            // Readonly and const fields cannot be reset, so they are never registered.
            if (field.IsInitOnly || field.IsLiteral || (field.FieldType != typeof(bool) && field.FieldType != typeof(int)))
            {
                continue;
            }
            var m = FlagName().Match(field.Name);
            if (!m.Success)
            {
                continue;
            }
            // "_looked"/"_checked"/"_tried" pair with every slot on the type; the named shape pairs
            // only with its own "_<name>" slot.
            var named = m.Groups[2].Success ? slots.Where(t => t.Name == "_" + m.Groups[2].Value).ToArray() : slots;
            // A suffixed flag whose slot is missing is dropped, so it is never reset on its own.
            if (named.Length > 0)
            {
                Sites.Add((field, named));
            }
        }
    }
}
