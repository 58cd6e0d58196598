/*
 * Maps instance names to connection strings. Adding a name again overwrites it, and looking up an
 * unknown name throws KeyNotFoundException.
 */
namespace Sellaro.Messaging;

public class RabbitConnectionStringManager
{
    public Dictionary<string, string> _connectionStrings = new();

    public string GetConnectionString(string instance)
    {
        return _connectionStrings[instance];
    }

    public void Add(string instance, string connectionString)
    {
        _connectionStrings[instance] = connectionString;
    }
}
