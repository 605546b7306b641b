/*
 * Defines the status codes and service names shared by the fake tables. It registers the players
 * and saves tables with the backend once, at module load. It also hands each table entry the
 * active harness when that harness has the service enabled.
 */
using System.Runtime.CompilerServices;
namespace Kiln.TestKit;

internal static class FakeTables
{
    public const int Ok = 0;
    public const int InvalidArgument = 1;
    public const int NotFound = 2;
    public const int Unavailable = 3;
    public const int WrongThread = 4;
    public const int BufferTooSmall = 5;
    public const int Internal = 7;

    public const string PlayersService = "kiln.players";
    public const string SavesService = "kiln.saves";

    private static int _registered;

    [ModuleInitializer]
    internal static void ModuleInit()
    {
        Register();
    }

    public static void Register()
    {
        // Only the first call registers. Later calls, including explicit ones after the module
        // initializer ran, return at once.
        if (Interlocked.Exchange(ref _registered, 1) != 0)
            return;
        KitBackend.Instance.RegisterTable(PlayersService, PlayersTable.Create());
        KitBackend.Instance.RegisterTable(SavesService, SavesTable.Create());
    }

    public static KilnHarness? Active(string service)
    {
        var harness = KitBackend.Instance.Harness;
        // Null when no harness is running or its capabilities do not include this service.
        if (harness is null || !KitBackend.Instance.Capabilities.Is(service))
            return null;
        return harness;
    }

    public static bool OnTickThread => KitBackend.Instance.IsTickThread;
}
