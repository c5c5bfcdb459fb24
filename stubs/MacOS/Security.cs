// A plain stand-in for macOS's Security framework (the keychain), which runs on macOS only: just the
// members that LocalFiles.Mac calls. Generic passwords are matched on service, server and account,
// and kept in ~/Library/Keychains/login.keychain.json so that they outlive a restart.
using System.Text.Json;
using Foundation;

namespace Security;

public enum SecKind
{
    GenericPassword,
}

public enum SecStatusCode
{
    Success = 0,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
}

public class SecRecord
{
    /// <summary>
    /// The kind is ignored: every item is stored and returned as a generic password.
    /// </summary>
    public SecRecord(SecKind kind)
    {
    }

    public string? Service { get; set; }

    public string? Server { get; set; }

    public string? Account { get; set; }

    public NSData? ValueData { get; set; }
}

public static class SecKeyChain
{
    private record Item(string? Service, string? Server, string? Account, byte[] Data);

    private static readonly Lock FileLock = new();

    private static string FilePath => Path.Combine(NSFileManager.HomePath, "Library", "Keychains", "login.keychain.json");

    public static SecRecord? QueryAsRecord(SecRecord query, out SecStatusCode result) =>
        QueryAsRecord(query, 1, out result)?.First();

    public static SecRecord[]? QueryAsRecord(SecRecord query, int max, out SecStatusCode result)
    {
        var found = Load().Where(i => Matches(i, query.Service, query.Server, query.Account)).Take(max)
            .Select(i => new SecRecord(SecKind.GenericPassword)
            {
                Service = i.Service,
                Server = i.Server,
                Account = i.Account,
                ValueData = NSData.FromArray(i.Data),
            }).ToArray();
        result = found.Length == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
        return found.Length == 0 ? null : found;
    }

    public static SecStatusCode FindGenericPassword(string serviceName, string accountName, out byte[]? password)
    {
        password = Load().FirstOrDefault(i => Matches(i, serviceName, null, accountName))?.Data;
        return password == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
    }

    public static SecStatusCode Add(SecRecord record)
    {
        lock (FileLock)
        {
            var items = Load();
            // The keychain judges a generic password to be a duplicate by service and account;
            // here the server must match as well, and nulls compare exactly rather than matching
            // anything as they do in Matches.
            if (items.Any(i => i.Service == record.Service && i.Server == record.Server && i.Account == record.Account))
            {
                return SecStatusCode.DuplicateItem;
            }
            items.Add(new Item(record.Service, record.Server, record.Account, record.ValueData?.ToArray() ?? []));
            Save(items);
            return SecStatusCode.Success;
        }
    }

    public static SecStatusCode Remove(SecRecord record)
    {
        lock (FileLock)
        {
            var items = Load();
            if (items.RemoveAll(i => Matches(i, record.Service, record.Server, record.Account)) == 0)
            {
                return SecStatusCode.ItemNotFound;
            }
            Save(items);
            return SecStatusCode.Success;
        }
    }

    /// <summary>
    /// An attribute that the query leaves unset matches any value.
    /// </summary>
    private static bool Matches(Item item, string? service, string? server, string? account) =>
        (service == null || item.Service == service) &&
        (server == null || item.Server == server) &&
        (account == null || item.Account == account);

    private static List<Item> Load()
    {
        lock (FileLock)
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
    }

    private static void Save(List<Item> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
    }
}
