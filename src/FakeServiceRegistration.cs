namespace Kiln.TestKit;


/// <summary>One module's fake service table — removing it on dispose is what keeps a sabotaged test
/// from breaking the next one.</summary>
internal sealed class FakeServiceRegistration : IDisposable
{
    private readonly Dictionary<string, nint> _tables;
    private readonly string _name;
    private readonly nint _table;

    internal FakeServiceRegistration(Dictionary<string, nint> tables, string name, nint table)
    {
        _tables = tables;
        _name = name;
        _table = table;
        // Registering overwrites whatever table the name had before.
        tables[name] = table;
    }

    public void Dispose()
    {
        // Removes the entry only if it still holds this table, so disposing a stale registration
        // cannot erase a newer one.
        if (_tables.TryGetValue(_name, out nint current) && current == _table)
            _tables.Remove(_name);
    }
}
