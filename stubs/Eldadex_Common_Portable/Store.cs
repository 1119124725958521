// Stands in for the company's Eldadex_Common_Portable data library, which is not in this repository:
// every record lives in one JSON file, read on each Load and written on each Save and Delete.
using System.Text.Json;

namespace Eldadex_Common_Portable;

/// <summary>A stored record: the store finds, replaces and deletes records by ID.</summary>
public abstract class Record
{
    public Guid ID { get; set; }
}

/// <summary>The JSON file's shape: one list per kind of record. A list left out of the file is empty.</summary>
internal class Data
{
    public List<User> Users { get; set; } = [];
    public List<Status> Statuses { get; set; } = [];
    public List<Product> Products { get; set; } = [];
    public List<Supplier> Suppliers { get; set; } = [];
    public List<Consignment> Consignments { get; set; } = [];
    public List<Consignment_Detail> ConsignmentDetails { get; set; } = [];
    public List<Consignment_Lot> ConsignmentLots { get; set; } = [];
    public List<Pallet> Pallets { get; set; } = [];
    public List<Pallet_Log> PalletLogs { get; set; } = [];
    public List<Pallet_Source> PalletSources { get; set; } = [];
    public List<Pallet_Temperature_Alert> PalletTemperatureAlerts { get; set; } = [];
    public List<Production_Order> ProductionOrders { get; set; } = [];
    public List<ColdStore> ColdStores { get; set; } = [];
    public List<Production_Line> ProductionLines { get; set; } = [];
    public List<Despatch> Despatches { get; set; } = [];
    public List<Despatch_Detail> DespatchDetails { get; set; } = [];
    public List<Despatch_Pallet> DespatchPallets { get; set; } = [];
    public List<TrayType> TrayTypes { get; set; } = [];
    public List<PalletType> PalletTypes { get; set; } = [];
}

internal static class Store
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>ELDADEX_DATA names the file, else eldadex.json in the current directory.</summary>
    private static string FilePath =>
        Environment.GetEnvironmentVariable("ELDADEX_DATA") is { Length: > 0 } path ? path : "eldadex.json";

    private static Data ReadFile() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath), Options) ?? new Data()
            : new Data();

    internal static T Read<T>(Func<Data, T> query)
    {
        lock (Gate) return query(ReadFile());
    }

    internal static void Write(Action<Data> change)
    {
        lock (Gate)
        {
            var data = ReadFile();
            change(data);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, Options));
        }
    }

    /// <summary>The record with that ID, else a new one whose ID is Guid.Empty.</summary>
    internal static T Find<T>(Func<Data, List<T>> table, Guid id) where T : Record, new() =>
        Find(table, r => r.ID == id);

    /// <summary>The first record that matches, else a new one whose ID is Guid.Empty.</summary>
    internal static T Find<T>(Func<Data, List<T>> table, Func<T, bool> match) where T : Record, new() =>
        Read(d => table(d).FirstOrDefault(match)) ?? new T();

    /// <summary>Adds the record, with a new ID if it has none, or replaces the stored one.</summary>
    internal static void Save<T>(Func<Data, List<T>> table, T record) where T : Record
    {
        if (record.ID == Guid.Empty) record.ID = Guid.NewGuid();
        Write(d =>
        {
            var list = table(d);
            int index = list.FindIndex(r => r.ID == record.ID);
            if (index >= 0) list[index] = record; else list.Add(record);
        });
    }

    internal static void Delete<T>(Func<Data, List<T>> table, Guid id) where T : Record =>
        Write(d => table(d).RemoveAll(r => r.ID == id));

    internal static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The IDs in a comma-separated list, as the pages pass statuses.</summary>
    internal static HashSet<Guid> Ids(string list) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Guid.Parse).ToHashSet();
}
