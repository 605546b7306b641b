/*
 * Keeps the fixed catalog of service names and answers membership by exact, case-sensitive match
 * against a set built once from that catalog.
 */
namespace Kiln.TestKit;


/// <summary>
/// The service names a module may install a table for.
/// </summary>
internal static class ServiceNames
{
    /// <summary>
    /// Adding a name here is all IsService needs to accept it, since the lookup set is built from
    /// this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "kiln.abilities",
        "kiln.assets",
        "kiln.audio",
        "kiln.build",
        "kiln.caps",
        "kiln.characters",
        "kiln.chat",
        "kiln.client",
        "kiln.combat",
        "kiln.content",
        "kiln.craftmenu",
        "kiln.creatures",
        "kiln.eml",
        "kiln.example",
        "kiln.flame",
        "kiln.gamedata",
        "kiln.gameplay",
        "kiln.hooks",
        "kiln.items",
        "kiln.knowledge",
        "kiln.net",
        "kiln.npcai",
        "kiln.pacing",
        "kiln.playeranim",
        "kiln.players",
        "kiln.playerstate",
        "kiln.profile",
        "kiln.progress",
        "kiln.progression",
        "kiln.questmark",
        "kiln.render",
        "kiln.rules",
        "kiln.saves",
        "kiln.screen",
        "kiln.settings",
        "kiln.skills",
        "kiln.spawn",
        "kiln.steamguard",
        "kiln.surfaces",
        "kiln.time",
        "kiln.types",
        "kiln.ui",
        "kiln.ui.tick",
        "kiln.vfx",
        "kiln.world",
        "kiln.worldtables",
    ];

    /// <summary>
    /// Declared after All because static fields initialize in textual order, and All would still be
    /// null here otherwise; the ordinal comparer means "Kiln.Chat" does not match "kiln.chat".
    /// </summary>
    private static readonly HashSet<string> Set = new(All, StringComparer.Ordinal);

    /// <summary>Whether a name is one of the catalog's services.</summary>
    public static bool IsService(string name) => Set.Contains(name);
}
