/*
 * Lists the selected consignment's lines that are still awaiting receipt and, when one is tapped,
 * loads that line into AppState and navigates to the pallet page. The list reloads from
 * AppState.SelectedConsignment on every appearance. Data loads run through Task.Run while a busy
 * indicator shows. Errors appear as alerts tagged with the operation that failed.
 */
using Eldadex_Common_Portable;
using SeldeZo.Models;
using SeldeZo.Services;

namespace SeldeZo.Pages.Consignment;

public partial class ConsignmentLinesPage : ContentPage
{
    /// <summary>
    /// Holds only the filtered lines after a load and stays null until the first load succeeds.
    /// </summary>
    private List<Consignment_Detail.ListItem> _lines = null!;

    public ConsignmentLinesPage()
    {
        InitializeComponent();

    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloading on each appearance means lines that have been fully received drop out when the
        // page is shown again.
        await LoadLinesAsync();
    }

    private async Task LoadLinesAsync()
    {
        var consignment = AppState.SelectedConsignment;
        // With no selected consignment, nothing loads and the list keeps whatever it showed
        // before.
        if (consignment is null) { return; }

        SetBusy(true);
        try
        {
            var supplier = await Task.Run(() => Supplier.Load(consignment.Supplier));
            lblConsignmentHeader.Text = $"Consignment {consignment.ConsNo}";
            lblSupplier.Text = supplier.Name;

            _lines = await Task.Run(() => Consignment_Detail.List(consignment.ID));

            // Only show lines that still need receiving (received < qty)
            _lines = _lines.Where(l => l.Quantity > l.Received).ToList();

            // A line with Quantity 10 and Received 4 stays in the list, while 10 and 10 is
            // dropped; each item carries the line ID so a tap can reload that line.
            var items = _lines.Select(line => new TwoLineItem(
                line.ID,
                line.ProductName,
                $"Quantity: {line.Quantity}  Received: {line.Received}"
            )).ToList();

            cvLines.ItemsSource = items;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message + "\n(ConsignmentLines.Load)", "OK");
        }
        finally { SetBusy(false); }
    }

    private async void Line_Tapped(object sender, TappedEventArgs e)
    {
        // Ignores taps whose sender is not a Frame bound to a TwoLineItem.
        if (sender is not Frame { BindingContext: TwoLineItem selected }) { return; }

        SetBusy(true);
        try
        {
            // The detail is stored before navigating so that it is set by the time the pallet page
            // opens.
            AppState.SelectedConsignmentDetail = await Task.Run(() => Consignment_Detail.Load(selected.ID));

            await Shell.Current.GoToAsync(nameof(ConsignmentPalletPage));
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message + "\n(ConsignmentLines.Select)", "OK");
        }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
    }
}
