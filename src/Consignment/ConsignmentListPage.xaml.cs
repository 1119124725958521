/*
 * Lists consignments in NEW or PROGRESS status expected within five days either side of today,
 * sorted by expected date, and opens the one tapped. Each time the page appears it reloads on a
 * background thread and binds two-line items to cvConsignments. Tapping a row loads the full
 * consignment into AppState.SelectedConsignment and then navigates to ConsignmentLinesPage, so
 * that shared state is set first. Both paths show the activity indicator while working and report
 * failures in an alert tagged with the operation.
 */
using Eldadex_Common_Portable;
using SeldeZo.Models;
using SeldeZo.Services;
using static Eldadex_Common_Portable.Consignment;

namespace SeldeZo.Pages.Consignment;

public partial class ConsignmentListPage : ContentPage
{
    private List<ListItem> _consignments;
    public ConsignmentListPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning from the lines page refreshes the list.
        await LoadConsignmentsAsync();
    }

    private async Task LoadConsignmentsAsync()
    {
        SetBusy(true);
        try
        {
            _consignments = await Task.Run(() =>
            {
                var statusNew = Status.Load("NEW", "Consignment").ID;
                var statusInProgress = Status.Load("PROGRESS", "Consignment").ID;
                // Status IDs are passed as one comma-joined string, e.g. IDs 3 and 7 give "3,7".
                return Eldadex_Common_Portable.Consignment.List($"{statusNew},{statusInProgress}", DateTime.Today.AddDays(-5), DateTime.Today.AddDays(5), null);
            });

            var items = _consignments
                .OrderBy(c => c.ExpectedDate)
                .Select(c => new TwoLineItem(
                    c.ID,
                    $"{c.Number} — {c.Supplier}",
                    $"Ordered: {c.OrderDate:dd/MM/yyyy}  Expected: {c.ExpectedDate:dd/MM/yyyy}"))
                .ToList();

            cvConsignments.ItemsSource = items;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", ex.Message + "\n(ConsignmentList.Load)", "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Consignment_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is Frame frame && frame.BindingContext is TwoLineItem selected)
        {
            SetBusy(true);
            try
            {
                AppState.SelectedConsignment = await Task.Run(() => Eldadex_Common_Portable.Consignment.Load(selected.ID));
                // The route carries no parameters; the target page relies on the state set above.
                await Shell.Current.GoToAsync(nameof(ConsignmentLinesPage));
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message + "\n(ConsignmentList.Select)", "OK");
            }
            finally
            {
                SetBusy(false);
            }
        }
    }

    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
    }
}
