/*
 * Lets the user split a pending tray total across pallets held in AppState, then saves the lot,
 * the pallets, the consignment line and the consignment. Each time the page appears it builds one
 * numeric entry per pallet, and every edit recomputes the allocated total, which shows green only
 * when it equals the required total. Saving checks every entry and writes the quantities back onto
 * the shared pallet objects. It goes on only if their sum matches the total. The saves run off the
 * UI thread in a fixed order, and the pending lot and pallets are cleared from AppState only after
 * all of them succeed.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;

namespace SeldeZo.Pages.Consignment;

public partial class ConsignmentPalletAllocationPage : ContentPage
{
    /// <summary>
    /// Holds one entry per pallet, in the same order as AppState.PendingPallets; btnSave_Clicked
    /// reads them by pallet index, so both lists must stay aligned.
    /// </summary>
    private List<Entry> _qtyEntries = new();

    public ConsignmentPalletAllocationPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BuildPalletRows();
    }

    private void BuildPalletRows()
    {
        var pallets = AppState.PendingPallets;
        // Returning here leaves any rows and totals from an earlier appearance on screen.
        if (pallets == null || pallets.Count == 0) return;

        lblTotalTrays.Text = AppState.PendingTrayTotal.ToString();
        // Both collections are cleared because OnAppearing runs every time the page is shown, and
        // without this the rows would be added again.
        _qtyEntries.Clear();
        stkPallets.Children.Clear();

        for (int i = 0; i < pallets.Count; i++)
        {
            var qtyEntry = new Entry
            {
                Text = pallets[i].CurrentQuantity.ToString(),
                Keyboard = Keyboard.Numeric,
                Placeholder = $"Pallet {i + 1} qty"
            };
            qtyEntry.TextChanged += (s, e) => UpdateTotal();
            _qtyEntries.Add(qtyEntry);

            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Star } },
                Padding = new Thickness(0, 2)
            };
            row.Add(new Label { Text = $"Pallet {i + 1}", FontSize = 16, VerticalOptions = LayoutOptions.Center }, column: 0);
            row.Add(qtyEntry, column: 1);
            stkPallets.Children.Add(row);
        }

        UpdateTotal();
    }

    private void UpdateTotal()
    {
        var total = 0;
        // Text that does not parse as an int, such as an empty entry, adds nothing, so entries of
        // 5, blank and 7 give 12.
        foreach (var e in _qtyEntries)
            if (int.TryParse(e.Text, out var v)) total += v;

        lblAllocated.Text = total.ToString();
        lblAllocated.TextColor = total == AppState.PendingTrayTotal
            ? (Color)Application.Current!.Resources["EldadexGreen"]
            : (Color)Application.Current!.Resources["EldadexRed"];
    }

    private async void btnSave_Clicked(object sender, EventArgs e)
    {
        var pallets = AppState.PendingPallets;
        var lot = AppState.PendingConsignmentLot;
        var line = AppState.SelectedConsignmentDetail;
        var consignment = AppState.SelectedConsignment;

        if (pallets == null || lot == null || line == null || consignment == null) return;

        // Validate and apply quantities to pallets
        for (int i = 0; i < pallets.Count; i++)
        {
            if (!int.TryParse(_qtyEntries[i].Text, out var qty) || qty <= 0)
            {
                await DisplayAlert("Invalid", $"Please enter a valid quantity for pallet {i + 1}.", "OK");
                return;
            }
            // Quantities are written back before the total check, so after a mismatch the shared
            // pallet objects still hold the edited values.
            pallets[i].CurrentQuantity = qty;
            pallets[i].OriginalQuanity = qty;
        }

        var allocated = (int)pallets.Sum(p => p.CurrentQuantity);
        if (allocated != AppState.PendingTrayTotal)
        {
            await DisplayAlert("Mismatch", $"Allocated total ({allocated}) must equal required total ({AppState.PendingTrayTotal}).", "OK");
            return;
        }

        SetBusy(true);
        try
        {
            int unprinted = 0;
            await Task.Run(() =>
            {
                // 1. Save lot first (before pallets)
                lot.Save(AppState.CurrentUser);

                // 2. Set lot ID on each pallet and save
                foreach (var pallet in pallets)
                {
                    // The lot is saved before this loop so that its ID can be set on each pallet.
                    pallet.Lot = lot.ID;
                    var saved = pallet.Save(AppState.CurrentUser);
                    // A label printing failure is counted so one bad print does not stop the
                    // remaining pallets or the line and header saves, and the user is told.
                    try { PrinterService.Print(saved); } catch { unprinted++; }
                }

                // 3. Save the consignment line
                line.Save(AppState.CurrentUser.ID);
                consignment.Save(AppState.CurrentUser.ID);
            });

            // Reached only when every save succeeded; after an exception the pending lot and
            // pallets stay in AppState.
            AppState.PendingConsignmentLot = null;
            AppState.PendingPallets = null;

            await DisplayAlert("Saved", unprinted == 0
                ? $"{pallets.Count} pallet(s) created and labels printed."
                : $"{pallets.Count} pallet(s) created; {unprinted} label(s) could not be printed.", "OK");
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message + "\n(ConsignmentAllocation.Save)", "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disabling the save button while busy stops a second save from starting during a running one.
    /// </summary>
    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
        btnSave.IsEnabled = !busy;
    }
}
