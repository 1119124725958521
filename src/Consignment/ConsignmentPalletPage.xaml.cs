/*
 * Receives stock against the consignment line held in AppState. On appearing it shows the line's
 * product and its required, received and remaining counts. On Allocate it checks the entered
 * quantity, pallet count and harvest date, splits the quantity into new pallet records under one
 * lot, and updates the line's received count and the line and header statuses. No Save call is
 * made here: the changed line and header stay in AppState, and the lot, pallets and tray total are
 * placed there before navigating to the allocation page.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;
using Microsoft.Maui.Controls;

namespace SeldeZo.Pages.Consignment;

public partial class ConsignmentPalletPage : ContentPage
{
    public ConsignmentPalletPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Runs on every appearance, including a return from the allocation page, so the counts are
    /// redrawn from the current AppState each time.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadHeaderAsync();
    }

    // ── Logic ────────────────────────────────────────────────────────────────
    private async Task LoadHeaderAsync()
    {
        var line = AppState.SelectedConsignmentDetail;
        // Without a selected line there is nothing to show, and the labels keep whatever text they
        // had.
        if (line == null) return;
        try
        {
            // The load runs on a worker thread; the labels are set after the await, back on the UI
            // thread.
            var product = await Task.Run(() => Product.Load(line.ProductID));
            lblProductName.Text = product.Name;
            lblProductCode.Text = product.ProductCode;
            // Remaining is Quantity minus QuantityReceived. For example, 100 required and 60
            // received shows 40.
            lblRequired.Text = $"Required: {line.Quantity}  " +
                               $"Received: {line.QuantityReceived}  " +
                               $"Remaining: {line.Quantity - line.QuantityReceived}";
            dtpHarvestDate.Date = DateTime.Today;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"{ex.Message}\n(ConsignmentPallet.Load)", "OK");
        }
    }

    private async void btnAllocate_Clicked(object sender, EventArgs e)
    {
        var line = AppState.SelectedConsignmentDetail;
        var consignment = AppState.SelectedConsignment;
        if (line == null || consignment == null) return;

        // Each check stops at its first failure with an alert. A null or blank entry fails
        // TryParse, so it counts as invalid.
        if (!int.TryParse(txtQuantity.Text?.Trim(), out int totalQty) || totalQty <= 0)
        { await DisplayAlert("Invalid", "Please enter a valid quantity.", "OK"); return; }

        if (!int.TryParse(txtPallets.Text?.Trim(), out int palletCount) || palletCount <= 0)
        { await DisplayAlert("Invalid", "Please enter the number of pallets.", "OK"); return; }

        // Every pallet must hold at least one unit, so pallets may not outnumber units.
        if (palletCount > totalQty)
        { await DisplayAlert("Invalid", "Number of pallets cannot exceed quantity.", "OK"); return; }

        if (dtpHarvestDate.Date > DateTime.Today)
        { await DisplayAlert("Invalid", "Harvest date cannot be in the future.", "OK"); return; }

        SetBusy(true);
        try
        {
            var product = await Task.Run(() => Product.Load(line.ProductID));
            var onstock = await Task.Run(() => Status.Load("ONSTOCK", "Pallet"));

            // --- Split quantity across pallets ---
            // first pallet absorbs any remainder
            int baseQty = totalQty / palletCount;
            // Example: 10 units over 3 pallets gives baseQty 3 and remainder 1, so the pallets
            // hold 4, 3 and 3.
            int remainder = totalQty - (baseQty * palletCount);

            // --- Build lot ---
            var lot = new Consignment_Lot
            {
                DetailID = line.ID,
                LastModifiedBy = AppState.CurrentUser!.ID,
                HarvestDate = dtpHarvestDate.Date,
                LastModified = DateTime.Now
            };

            // --- Build pallets ---
            var pallets = new List<Eldadex_Common_Portable.Pallet>();
            for (int i = 0; i < palletCount; i++)
            {
                int qty = (i == 0) ? baseQty + remainder : baseQty;

                // All pallets share product, line, lot, status, delivery note and origin fields;
                // only the quantity differs.
                var pallet = new Eldadex_Common_Portable.Pallet
                {
                    OriginalQuanity = qty,
                    CurrentQuantity = qty,
                    BookedInDate = DateTime.Now,
                    ConsignmentHeader = consignment.ID,
                    ConsignmentLine = line.ID,
                    Product = product.ID,
                    CreatedDate = DateTime.Now,
                    SupplierDeliveryNote = txtDeliveryNote.Text?.Trim() ?? string.Empty,
                    Lot = lot.ID,
                    Country = line.Country,
                    Region = line.Region,
                    Variety = line.Variety,
                    AvgTrayWeight = product.DefaultTrayWeight,
                    Status = onstock.ID,
                    SecondClass = chkSecondClass.IsChecked,
                };
                pallets.Add(pallet);
            }

            // --- Update line ---
            // The line is read again from the store, so a receipt left unsaved on the allocation
            // page is not added twice and its saved pallets count in TotalOriginalQuantity.
            line = await Task.Run(() => Consignment_Detail.Load(line.ID));
            AppState.SelectedConsignmentDetail = line;
            // The line becomes Complete when the units already on its pallets plus this entry
            // cover its Quantity. For example, 100 required with 60 palletised: entering 40 gives
            // Complete, while 30 gives Progress.
            Status newLineStatus = (line.Quantity <= totalQty + line.TotalOriginalQuantity)
                ? await Task.Run(() => Status.Load("Complete", "Consignment"))
                : await Task.Run(() => Status.Load("Progress", "Consignment"));

            // This changes the object just placed in AppState; nothing is written to the store
            // here.
            line.QuantityReceived += totalQty;
            line.Status = newLineStatus.ID;
            line.LastModifiedBy = AppState.CurrentUser!.ID;

            // --- Update header status if needed ---
            Status headerStatus = await Task.Run(() => Status.Load("Complete", "Consignment"));
            // The header starts as Complete and drops to Progress at the first line found not
            // complete. The current line is judged by the status just set on it, because the
            // listed copy has not been updated.
            var allLines = await Task.Run(() => Consignment_Detail.List(consignment.ID));
            foreach (var l in allLines)
            {
                if (l.ID == line.ID) { if (line.Status == headerStatus.ID) continue; headerStatus = await Task.Run(() => Status.Load("Progress", "Consignment")); break; }
                if (l.Status != headerStatus.Display) { headerStatus = await Task.Run(() => Status.Load("Progress", "Consignment")); break; }
            }
            consignment.Status = headerStatus.ID;

            // The QA checkbox values are copied onto the header along with its status.
            consignment.QA_Delivery_Vehicle_Clean = chkDeliveryVehicleClean.IsChecked;
            consignment.QA_Packaging_Free_Of_Contaminents = chkPackagingFreeOfContamination.IsChecked;
            consignment.QA_Pallets_Intact = chkPalletsIntact.IsChecked;
            consignment.ModifiedBy = AppState.CurrentUser!.ID;

            // --- Store pending pallets in AppState for the allocation page ---
            AppState.PendingConsignmentLot = lot;
            AppState.PendingPallets = pallets;
            AppState.PendingTrayTotal = totalQty;

            await Shell.Current.GoToAsync(nameof(ConsignmentPalletAllocationPage));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"{ex.Message}\n(ConsignmentPallet.Allocate)", "OK");
        }
        finally
        {
            // Runs after success, failure or navigation, so the spinner is always turned off.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
    }
}
