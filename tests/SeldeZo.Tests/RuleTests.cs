/*
 * Checks the pallet rules directly on the validation service, then checks through the app that a
 * wrong allocation saves nothing and that consignment and despatch headers stay in progress while
 * any line is unfinished. Each test starts from a fresh data file written by TestApp.
 */
using System.Text.Json.Nodes;
using Eldadex_Common_Portable;
using SeldeZo.Services;
using static SeldeZo.Tests.TestApp;

namespace SeldeZo.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void PalletValidation_RefusesWithTheReason()
    {
        // No session is needed, but the service is called on a fresh data file.
        WriteData();
        // The despatch date is tomorrow, and the depot windows below are set around it.
        var despatch = new Despatch { DespatchDate = Today.AddDays(1) };
        Pallet OnStock(decimal quantity) => new() { Status = StatusId("Pallet", "ONSTOCK"), CurrentQuantity = quantity };

        Assert.Equal((false, "Pallet has not been booked in."),
            PalletValidationService.PalletUsable(new Pallet { Status = StatusId("Pallet", "NEW"), CurrentQuantity = 5 }));
        Assert.Equal((false, "Pallet has no quantity left."), PalletValidationService.PalletUsable(OnStock(0)));
        Assert.Equal((false, "Pallet has no quantity left."), PalletValidationService.PalletUsableForDespatch(OnStock(0), despatch));

        // A minimum depot date two days ahead falls after tomorrow, so the despatch is too early;
        // a maximum of today falls before it, so it is too late.
        var early = OnStock(5);
        early.MinimumDepotDate = Today.AddDays(2);
        Assert.StartsWith("Despatch date is before", PalletValidationService.PalletUsableForDespatch(early, despatch).Item2);
        var late = OnStock(5);
        late.MaximumDepotDate = Today;
        Assert.StartsWith("Despatch date is after", PalletValidationService.PalletUsableForDespatch(late, despatch).Item2);

        // Off stock on a despatch, within its window: usable.
        var loaded = new Pallet { Status = StatusId("Pallet", "OFFSTOCK"), CurrentQuantity = 5,
            MinimumDepotDate = Today, MaximumDepotDate = Today.AddDays(1) };
        // The window from today to tomorrow holds the despatch date, and a usable pallet comes
        // with an empty reason.
        Assert.Equal((true, string.Empty), PalletValidationService.PalletUsableForDespatch(loaded, despatch));
    }

    [Fact]
    public void Allocation_WhoseTotalDiffersFromTheQuantity_IsRefused_AndNothingSaved()
    {
        using var session = Start();
        session.Run("press Book In Pallets", "tap 1", "tap 1", "type txtQuantity=100", "type txtPallets=2",
            "press Allocate to Pallets");

        // 100 on 2 pallets with pallet 2 set to 45 totals 95, which the message reports.
        string screen = session.Run("type Pallet 2 qty=45", "press Save");
        Assert.Contains("Allocated total (95) must equal required total (100).", screen);
        Assert.DoesNotContain("PRINTER: ", screen);
        // No pallet 1005, no received quantity and an unchanged NEW status show that nothing was
        // written.
        Assert.Equal(Guid.Empty, Pallet.Load(1005).ID);
        Assert.Equal(0, Consignment_Detail.Load(Line).QuantityReceived);
        Assert.Equal(StatusId("Consignment", "NEW"), Consignment.Load(ConsignmentId).Status);
    }

    [Fact]
    public void ConsignmentHeader_StaysInProgress_WhileAnotherLineIsIncomplete()
    {
        // Adds a second line of 50 Loose Tomatoes that this test never receives.
        using var session = Start(data => data["ConsignmentDetails"]!.AsArray().Add(Node(new
        {
            ID = Guid.NewGuid(), ConsignmentID = ConsignmentId, ProductID = Loose, Quantity = 50, Status = StatusId("Consignment", "NEW")
        })));
        session.Run("press Book In Pallets", "tap 1", "tap 1", "type txtQuantity=100", "type txtPallets=1",
            "press Allocate to Pallets", "press Save");

        Assert.Equal(StatusId("Consignment", "COMPLETE"), Consignment_Detail.Load(Line).Status);
        Assert.Equal(StatusId("Consignment", "PROGRESS"), Consignment.Load(ConsignmentId).Status);
    }

    [Fact]
    public void Despatch_StaysInProgress_WhileALineIsShort()
    {
        // The line needs 60 but pallet 1001 holds 40, leaving it 20 short.
        using var session = Start(data => data["DespatchDetails"]![0]!["QuantityRequired"] = 60);
        session.Run("press Despatch", "tap 1", "tap 1", "type txtPalletNumber=1001", "press Search", "press Load Pallet");

        Assert.Equal(40, Despatch_Detail.Load(DespatchLine).DespatchedQuantity);
        Assert.Equal(StatusId("Despatch", "PROGRESS"), Despatch.Load(DespatchId).Status);
    }

    [Fact]
    public void DespatchScreen_RefusesAWrongNumber_AndAPalletOfAnotherProduct()
    {
        using var session = Start();
        session.Run("press Despatch", "tap 1", "tap 1");

        Assert.Contains("Pallet number not found.", session.Run("type txtPalletNumber=9999", "press Search"));
        // 1004 holds Loose Tomatoes, while D200's line wants Cherry Tomatoes, so no Load Pallet
        // button is offered.
        string other = session.Run("type txtPalletNumber=1004", "press Search");
        Assert.Contains("Pallet product does not match despatch line product.", other);
        Assert.DoesNotContain("(Load Pallet)", other);
    }
}
