/*
 * Keeps one secret for each client id, Base64-encoded in memory and in a JSON file under the
 * user's local application data. The file is read once, when the store is created. Each Set writes
 * the whole map to disk before changing memory, and the lock makes gets and sets from many
 * connections see a consistent map.
 */
using System.Text.Json;
namespace Lorvevel.WindowsHelper;
internal sealed class PairingStore
{
    private readonly object gate = new();
    private readonly Dictionary<string, string> pairings = Load();
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalnelio", "Lorvevel Helper", "pairings.json");
    public byte[]? Get(string clientId)
    {
        lock (gate)
        {
            // An unknown client id gives null.
            return pairings.TryGetValue(clientId, out string? secret) ? Convert.FromBase64String(secret) : null;
        }
    }
    public bool Set(string clientId, byte[] secret)
    {
        lock (gate)
        {
            try
            {
                var value = Convert.ToBase64String(secret);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // A copy with the new entry is written first, and memory changes only after the
                // write succeeds. A failed write returns false and leaves memory unchanged.
                // Setting an existing id replaces its secret.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(new Dictionary<string, string>(pairings) { [clientId] = value }));
                pairings[clientId] = value;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    private static Dictionary<string, string> Load()
    {
        try
        {
            // A missing or unreadable file, or one that holds JSON null, starts with no pairings.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            return new();
        }
    }
}
