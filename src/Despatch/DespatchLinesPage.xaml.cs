/*
 * Lists the lines of the despatch held in AppState that still need goods and lets the user pick
 * one. Each time the page appears, it reloads the lines off the UI thread and shows each with its
 * product, despatched/required count, and tray and pallet type names. Tapping a line loads its
 * full detail into AppState, then navigates to the pallet page. A busy indicator covers both
 * operations, and any exception is shown in an alert tagged with the operation name.
 */
using Eldadex_Common_Portable;
using static Eldadex_Common_Portable.Despatch_Detail;
using SeldeZo.Models;
using SeldeZo.Services;

namespace SeldeZo.Pages.Despatch;

public partial class DespatchLinesPage : ContentPage
{
    /// <summary>
    /// Holds only the lines still short of their required quantity, and is replaced on every load.
    /// </summary>
    List<ListItem> _lines;

    public DespatchLinesPage() { InitializeComponent(); }

    /// <summary>
    /// Runs on every appearance, not just the first, so the counts are reloaded whenever the page
    /// comes back into view.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadLinesAsync();
    }

    async Task LoadLinesAsync()
    {
        var despatch = AppState.SelectedDespatch;
        // With no despatch selected, the previous list stays on screen and no busy indicator is
        // shown.
        if (despatch == null) return;
        SetBusy(true);
        try
        {
            lblDespatchHeader.Text = $"{despatch.Number} — {despatch.DespatchDate:dd/MM/yyyy}";

            _lines = await Task.Run(() => Eldadex_Common_Portable.Despatch_Detail.List(despatch.ID));

            // Show only lines not yet fully despatched
            _lines = _lines.Where(l => l.QuantityRequired > l.DespatchedQuantity).ToList();

            var items = new List<TwoLineItem>();
            foreach (var line in _lines)
            {
                string trayType   = "Any";
                string palletType = "Any";
                // A missing type stays "Any". Each present type costs its own load, and the loads
                // run one after another per line.
                if (line.OrigTrayType.HasValue)
                {
                    var tt = await Task.Run(() => TrayType.Load(line.OrigTrayType.Value));
                    trayType = tt.Name;
                }
                if (line.OrigPalletType.HasValue)
                {
                    var pt = await Task.Run(() => PalletType.Load(line.OrigPalletType.Value));
                    palletType = pt.Name;
                }
                // For example, a line with 3 of 10 despatched and no types shows "3/10  Trays: Any
                // Pallets: Any".
                items.Add(new TwoLineItem(line.ID,
                    line.ProductName,
                    $"{line.DespatchedQuantity}/{line.QuantityRequired}  Trays: {trayType}  Pallets: {palletType}"));
            }
            cvLines.ItemsSource = items;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message + "\n(DespatchLines.Load)", "OK");
        }
        finally { SetBusy(false); }
    }

    async void Line_Tapped(object sender, TappedEventArgs e)
    {
        // The tapped Frame's BindingContext carries the TwoLineItem, whose ID is the detail line
        // to load.
        if (sender is not Frame f || f.BindingContext is not TwoLineItem selected) return;
        SetBusy(true);
        try
        {
            // Stored before navigating so the detail is already in AppState when the next page
            // appears.
            AppState.SelectedDespatchDetail = await Task.Run(() => Eldadex_Common_Portable.Despatch_Detail.Load(selected.ID));
            await Shell.Current.GoToAsync("DespatchPalletPage");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message + "\n(DespatchLines.Select)", "OK");
        }
        finally { SetBusy(false); }
    }

    void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
    }
}
