/*
 * Builds each test's data from the starter eldadex.json: it keeps the starter file's statuses and
 * replaces the product, supplier, store, consignment, despatch and pallet arrays with a fixed set.
 * A test may edit that JSON before it is written to a new temp file named in ELDADEX_DATA, which
 * the app and the assertions then both read. Start writes the data, opens a session and logs in,
 * and Run sends several commands and keeps only the last screen.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Eldadex_Common_Portable;
using SeldeZo.Host;

// MAUI's Application.Current, the dispatcher provider and AppState are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeZo.Tests;

/// <summary>
/// Writes a data file (the starter file plus the records the jobs work on) as ELDADEX_DATA and
/// starts the app in the host's session.
/// </summary>
internal static class TestApp
{
    /// <summary>
    /// Fixed IDs let tests refer to seeded records and compare them with reloaded ones.
    /// </summary>
    public static readonly Guid Tomatoes = Id(0x301), Loose = Id(0x302), Farm = Id(0x401),
        Store1 = Id(0x501), Store2 = Id(0x502), ConsignmentId = Id(0x601), Line = Id(0x611),
        DespatchId = Id(0x701), DespatchLine = Id(0x711), Pallet1001 = Id(0x801);

    /// <summary>
    /// Formats n as twelve hex digits in the last group, so Id(0x801) gives
    /// 00000000-0000-0000-0000-000000000801.
    /// </summary>
    private static Guid Id(int n) => Guid.Parse($"00000000-0000-0000-0000-{n:x12}");

    public static DateTime Today => DateTime.Today;

    /// <summary>
    /// Read once when the class is first used, from eldadex.json in the working directory.
    /// </summary>
    private static readonly JsonArray Statuses = JsonNode.Parse(File.ReadAllText("eldadex.json"))!["Statuses"]!.AsArray();

    /// <summary>The ID of a status in the starter file.</summary>
    public static Guid StatusId(string type, string code) =>
        Statuses.Where(s => (string)s!["Type"]! == type && (string)s["Code"]! == code)
            .Select(s => Guid.Parse((string)s!["ID"]!)).Single();

    /// <summary>
    /// Serializes anonymous objects with their property names as written, so they match the keys of
    /// the starter file.
    /// </summary>
    public static JsonNode Node(object value) => JsonSerializer.SerializeToNode(value)!;

    public static void WriteData(Action<JsonObject>? change = null)
    {
        // Parsed again on every call, so one test's changes never reach the next.
        var data = JsonNode.Parse(File.ReadAllText("eldadex.json"))!.AsObject();
        Guid onStock = StatusId("Pallet", "ONSTOCK");
        data["Products"] = Node(new[]
        {
            new { ID = Tomatoes, Name = "Cherry Tomatoes", ProductCode = "CT01", DefaultTrayWeight = 5, Finished = true },
            new { ID = Loose, Name = "Loose Tomatoes", ProductCode = "LT02", DefaultTrayWeight = 6, Finished = true }
        });
        data["Suppliers"] = Node(new[] { new { ID = Farm, Name = "Green Farms" } });
        data["ColdStores"] = Node(new[] { new { ID = Store1, Name = "Cold Store 1" }, new { ID = Store2, Name = "Cold Store 2" } });
        data["Consignments"] = Node(new[]
        {
            new { ID = ConsignmentId, ConsNo = "C100", Supplier = Farm, Status = StatusId("Consignment", "NEW"),
                  OrderDate = Today.AddDays(-2), ExpectedDate = Today }
        });
        data["ConsignmentDetails"] = Node(new[]
        {
            new { ID = Line, ConsignmentID = ConsignmentId, ProductID = Tomatoes, Quantity = 100, Status = StatusId("Consignment", "NEW") }
        });
        data["Despatches"] = Node(new[]
        {
            new { ID = DespatchId, Number = "D200", CustomerName = "Fresh Foods", DepotName = "North Depot",
                  DespatchDate = Today.AddDays(1), RequiredDate = Today.AddDays(1), Status = StatusId("Despatch", "NEW") }
        });
        data["DespatchDetails"] = Node(new[]
        {
            new { ID = DespatchLine, DespatchID = DespatchId, Product = Tomatoes, QuantityRequired = 40 }
        });
        // The order sets index 0 to pallet 1001, which tests edit by index; 1002 is NEW with no
        // current quantity, ready to be booked in.
        data["Pallets"] = Node(new object[]
        {
            new { ID = Pallet1001, Number = 1001, Product = Tomatoes, Status = onStock, OriginalQuanity = 40,
                  CurrentQuantity = 40, ConsignmentHeader = ConsignmentId, ColdStore = Store1 },
            new { ID = Id(0x802), Number = 1002, Product = Tomatoes, Status = StatusId("Pallet", "NEW"),
                  OriginalQuanity = 50, ConsignmentHeader = ConsignmentId },
            new { ID = Id(0x803), Number = 1003, Product = Tomatoes, Status = onStock, OriginalQuanity = 20,
                  CurrentQuantity = 20, ParentPallet = Pallet1001, ColdStore = Store2 },
            new { ID = Id(0x804), Number = 1004, Product = Loose, Status = onStock, OriginalQuanity = 30, CurrentQuantity = 30 }
        });
        // Runs after the seeding, so a change can overwrite or add any record before the file is
        // written.
        change?.Invoke(data);

        // A new file name on each call means no two tests share a data file.
        string path = Path.Combine(Path.GetTempPath(), $"seldezo-test-{Guid.NewGuid()}.json");
        File.WriteAllText(path, data.ToJsonString());
        Environment.SetEnvironmentVariable("ELDADEX_DATA", path);
    }

    /// <summary>Starts the app on a new data file and logs in as the starter user.</summary>
    public static Session Start(Action<JsonObject>? change = null)
    {
        // The earlier screens, from the login screen up to the menu, are dropped.
        WriteData(change);
        var session = new Session();
        session.Start();
        session.Run("type txtUsername=operator");
        session.Run("type txtPassword=pallet");
        session.Run("press Log In");
        return session;
    }

    /// <summary>Runs the commands in turn and returns the last screen.</summary>
    public static string Run(this Session session, params string[] commands)
    {
        string screen = string.Empty;
        // Each command runs after the previous one returns, and every screen before the last is
        // discarded.
        foreach (string command in commands)
            screen = session.Run(command);
        return screen;
    }

    /// <summary>
    /// Splitting on the text yields one more piece than it has matches: "a ALERT b ALERT c" split
    /// on "ALERT " gives 3 pieces, so 2.
    /// </summary>
    public static int Count(string text, string part) => text.Split(part).Length - 1;
}
