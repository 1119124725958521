/*
 * Drives the app screen by screen through the host session with text commands, then checks the
 * shown screens and the records reloaded through the Eldadex types. Every test but the first gets
 * a fresh data file and a logged-in session from TestApp.Start, with the seeded records changed
 * first where needed. Several tests tap twice, or send a command while the previous job still
 * runs, then count alerts and printer lines to show that the job ran once.
 */
using System.Text.Json.Nodes;
using Eldadex_Common_Portable;
using SeldeZo.Host;
using static SeldeZo.Tests.TestApp;

namespace SeldeZo.Tests;

/// <summary>One test a job, through the app as it joins itself, driven by the host's commands.</summary>
public class JobTests
{
    [Fact]
    public void LogIn_RefusesAWrongPassword_GreetsTheUser_AndLogsOff()
    {
        // Opens the session directly, not through Start, because the login screen and its refusal
        // are what is tested.
        WriteData();
        using var session = new Session();
        Assert.Contains("=== Eldadex Log In ===", session.Start());

        string refused = session.Run("type txtUsername=operator", "type txtPassword=wrong", "press Log In");
        Assert.Contains("Invalid username or password.", refused);

        // Only the password is typed again, so the username typed before the refusal must still be
        // in its field.
        string menu = session.Run("type txtPassword=pallet", "press Log In");
        Assert.Contains("Welcome, operator", menu);

        Assert.Contains("=== Eldadex Log In ===", session.Run("press Log Off"));
    }

    [Fact]
    public void PalletDetails_ShowsThePallet_AndItsParent()
    {
        using var session = Start();
        // Pallet 1003 is seeded with 20 units in Cold Store 2 and 1001 as its parent, and each
        // shown value comes from that record.
        string screen = session.Run("press Pallet Details", "type txtPalletNumber=1003", "press Search");
        foreach (string shown in new[] { "CT01", "Cherry Tomatoes", "On Stock", "20", "Cold Store 2", "(Parent Pallet: 1001)" })
            Assert.Contains(shown, screen);

        // 1001 has no supplier of its own in the seed, only consignment C100, whose supplier is
        // Green Farms.
        string parent = session.Run("press Parent Pallet: 1001");
        Assert.Contains("1001", parent);
        Assert.Contains("Green Farms", parent);
        Assert.Contains("Cold Store 1", parent);
    }

    [Fact]
    public void MovePallet_ToAColdStore_TakesItOffItsDespatch()
    {
        Guid offStock = StatusId("Pallet", "OFFSTOCK");
        // Seeds 1001 as already loaded: off stock, linked at position 1 to D200's line, which
        // counts its 40 units as despatched, with D200 ready. Index 0 of both arrays is 1001 and
        // D200's line.
        using var session = Start(data =>
        {
            data["Pallets"]![0]!["Status"] = offStock.ToString();
            data["DespatchDetails"]![0]!["DespatchedQuantity"] = 40;
            data["Despatches"]![0]!["Status"] = StatusId("Despatch", "READY").ToString();
            data["DespatchPallets"] = Node(new[] { new { ID = Guid.NewGuid(), LineID = DespatchLine, Pallet = Pallet1001, Position = 1 } });
        });

        string screen = session.Run("press Move Pallet", "type txtPalletNumber=1001", "press Search",
            "pick pkrColdStore=2", "press Move Pallet");
        Assert.Contains("Pallet 1001 moved to Cold Store Cold Store 2.", screen);

        // After the move the pallet is in Cold Store 2 and on stock, its despatch link is gone,
        // the line drops from 40 to 0 despatched and D200 is back in progress.
        var pallet = Pallet.Load(1001);
        Assert.Equal(Store2, pallet.ColdStore);
        Assert.Equal(StatusId("Pallet", "ONSTOCK"), pallet.Status);
        Assert.Equal(Guid.Empty, Despatch_Pallet.Load(pallet).ID);
        Assert.Equal(0, Despatch_Detail.Load(DespatchLine).DespatchedQuantity);
        Assert.Equal(StatusId("Despatch", "PROGRESS"), Despatch.Load(DespatchId).Status);
        // The log entries are written into the data file itself, so the whole JSON is searched for
        // them.
        var logs = File.ReadAllText(Environment.GetEnvironmentVariable("ELDADEX_DATA")!);
        Assert.Contains("Pallet has been removed from despatch", logs);
        Assert.Contains("Pallet moved to Cold Store: Cold Store 2", logs);
    }

    [Fact]
    public void SplitPallet_MovesTheChosenQuantityOntoANewPallet_AndPrintsItsLabel()
    {
        using var session = Start();
        // Two taps of + give the 3 units named in the confirm prompt.
        session.Run("press Split Pallet", "type txtPalletNumber=1001", "press Search", "press +", "press +");
        Assert.Contains("Split 3 units off pallet 1001?", session.Run("press Split Pallet"));

        // A second tap while the split runs starts no other split.
        string screen = session.Run("yes; press Split Pallet");
        Assert.DoesNotContain("Confirm Split", screen);
        Assert.Contains("New pallet 1005 created with 3 units.", screen);
        Assert.Contains("PRINTER: Pallet 1005 | 1005 | CT01 Cherry Tomatoes | Qty: 3", screen);

        // 1005 is the next number after the four seeded pallets, 1001 keeps 40 - 3 = 37, and no
        // 1006 was saved, so only one split ran.
        var child = Pallet.Load(1005);
        Assert.Equal(3, child.CurrentQuantity);
        Assert.Equal(Pallet1001, child.ParentPallet);
        Assert.Equal(37, Pallet.Load(1001).CurrentQuantity);
        Assert.Equal(Guid.Empty, Pallet.Load(1006).ID);
    }

    [Fact]
    public void BookInPallet_PutsANewPalletOnStock_WithItsSource_AndPrintsItsLabel()
    {
        using var session = Start();
        // Book In tapped twice, then the next pallet scanned with Go, while the first save runs.
        string screen = session.Run("press Book In Pallet", "type txtPalletNumber=1002", "press Search",
            "type txtActualQty=48", "press Book In; press Book In; type txtPalletNumber=1003; enter txtPalletNumber");
        // 1002 is seeded NEW with an original 50, so 48 is the typed quantity; one alert and one
        // label show that one save ran despite the second Book In.
        Assert.Contains("Pallet 1002 booked in with 48 units.", screen);
        Assert.Equal(1, Count(screen, "ALERT "));
        Assert.Equal(1, Count(screen, "PRINTER: Pallet 1002"));

        var pallet = Pallet.Load(1002);
        Assert.Equal(StatusId("Pallet", "ONSTOCK"), pallet.Status);
        Assert.Equal(48, pallet.CurrentQuantity);
        Assert.NotNull(pallet.BookedInDate);
        // The file holds exactly one pallet source, pointing at 1002 and at Green Farms, the
        // supplier of its consignment C100.
        var source = Assert.Single(JsonNode.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("ELDADEX_DATA")!))!["PalletSources"]!.AsArray())!;
        Assert.Equal(pallet.ID.ToString(), (string)source["Pallet"]!);
        Assert.Equal(Farm.ToString(), (string)source["Supplier"]!);
    }

    [Fact]
    public void ReceiveConsignment_SavesTheLotPalletsLineAndHeader_WithOneLabelEach()
    {
        using var session = Start();
        Assert.Contains("1. C100 — Green Farms", session.Run("press Book In Pallets"));
        Assert.Contains("1. Cherry Tomatoes", session.Run("tap 1"));
        session.Run("tap 1", "type txtQuantity=100", "type txtPallets=3", "type txtDeliveryNote=DN55");
        // Left once without saving, then allocated again and Save tapped twice: the receipt counts once.
        session.Run("press Allocate to Pallets", "back");
        // On the second allocation, pallet 1 shows 34 of the 100.
        Assert.Contains("Pallet 1 qty: 34", session.Run("press Allocate to Pallets"));

        // Pallet 2 is left untouched and ends with 33, so 40 + 33 + 27 = 100 and the save goes
        // through.
        string screen = session.Run("type Pallet 1 qty=40", "type Pallet 3 qty=27", "press Save; press Save");
        Assert.Contains("3 pallet(s) created and labels printed.", screen);
        Assert.Equal(3, Count(screen, "PRINTER: "));

        var line = Consignment_Detail.Load(Line);
        // Received stays at 100, not 200, though the allocation was opened twice and Save tapped
        // twice.
        Assert.Equal(100, line.QuantityReceived);
        Assert.Equal(100, line.TotalOriginalQuantity);
        Assert.Equal(StatusId("Consignment", "COMPLETE"), line.Status);
        Assert.Equal(StatusId("Consignment", "COMPLETE"), Consignment.Load(ConsignmentId).Status);
        var pallets = new[] { 1005, 1006, 1007 }.Select(Pallet.Load).ToList();
        Assert.Equal(new decimal[] { 40, 33, 27 }, pallets.Select(p => p.CurrentQuantity));
        Assert.All(pallets, p => Assert.Equal("DN55", p.SupplierDeliveryNote));
        Assert.Single(pallets.Select(p => p.Lot).Distinct(), lot => lot != Guid.Empty);
    }

    [Fact]
    public void LoadDespatch_LinksThePallet_TakesItOffStock_AndMakesTheDespatchReady()
    {
        Guid otherDespatch = Guid.NewGuid(), otherLine = Guid.NewGuid();
        // Adds D201 with a 30-unit line of Cherry Tomatoes, so the pallet can later be moved to
        // another despatch.
        using var session = Start(data =>
        {
            data["Despatches"]!.AsArray().Add(Node(new { ID = otherDespatch, Number = "D201", CustomerName = "Fresh Foods",
                RequiredDate = Today.AddDays(1), Status = StatusId("Despatch", "NEW") }));
            data["DespatchDetails"]!.AsArray().Add(Node(new { ID = otherLine, DespatchID = otherDespatch, Product = Tomatoes, QuantityRequired = 30 }));
        });
        Assert.Contains("1. D200 — Fresh Foods", session.Run("press Despatch"));
        session.Run("tap 1", "tap 1", "type txtPalletNumber=1001", "press Search", "press +");
        // Two taps give one alert, and after the single + tap the pallet loads at position 2.
        string loaded = session.Run("press Load Pallet; press Load Pallet");
        Assert.Equal(1, Count(loaded, "ALERT "));
        Assert.Contains("Pallet 1001 loaded at position 2.", loaded);

        var pallet = Pallet.Load(1001);
        var link = Despatch_Pallet.Load(pallet);
        Assert.Equal((DespatchLine, 2), (link.LineID, link.Position));
        Assert.Equal(StatusId("Pallet", "OFFSTOCK"), pallet.Status);
        // 1001's 40 units meet the line's required 40, so D200 becomes ready.
        Assert.Equal(40, Despatch_Detail.Load(DespatchLine).DespatchedQuantity);
        Assert.Equal(StatusId("Despatch", "READY"), Despatch.Load(DespatchId).Status);

        // Loaded again onto the same line, the pallet counts once.
        session.Run("type txtPalletNumber=1001", "press Search", "press Load Pallet", "yes");
        Assert.Equal(40, Despatch_Detail.Load(DespatchLine).DespatchedQuantity);

        // Moved to D201, whose line it overfills: D201 is ready, D200 short again.
        session.Run("back", "back", "tap 1", "tap 1", "type txtPalletNumber=1001", "press Search", "press Load Pallet", "yes");
        Assert.Equal((0m, 40m), (Despatch_Detail.Load(DespatchLine).DespatchedQuantity, Despatch_Detail.Load(otherLine).DespatchedQuantity));
        Assert.Equal(StatusId("Despatch", "PROGRESS"), Despatch.Load(DespatchId).Status);
        Assert.Equal(StatusId("Despatch", "READY"), Despatch.Load(otherDespatch).Status);
    }
}
