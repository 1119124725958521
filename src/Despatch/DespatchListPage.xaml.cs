/*
 * Each time the page appears, it loads despatches with a NEW or PROGRESS status whose dates fall
 * between today and the configured number of days ahead, sorts them by required date and binds
 * them as two-line items. Tapping an item loads that despatch into shared AppState and then
 * navigates to the lines page. Both steps show the activity indicator while they run.
 */
using SeldeZo.Models;
using SeldeZo.Services;

namespace SeldeZo.Pages.Despatch;

public partial class DespatchListPage : ContentPage
{
	private List<Eldadex_Common_Portable.Despatch.ListItem> _despatches;

	public DespatchListPage()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Runs on every appearance, including coming back from the lines page, so the list is always
	/// reloaded.
	/// </summary>
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		await LoadDespatchesAsync();
	}

	private async Task LoadDespatchesAsync()
	{
		SetBusy(true);
		try
		{
			int daysAhead = AppState.DespatchDaysAhead;
			_despatches = await Task.Run(() =>
			{
			    var newStatus = Eldadex_Common_Portable.Status.Load("NEW", "Despatch").ID;
			    var progressStatus = Eldadex_Common_Portable.Status.Load("PROGRESS", "Despatch").ID;
			    string statusList = $"{newStatus},{progressStatus}";

				var from = DateTime.Today;
				// Ends one second before midnight; with daysAhead 2 the range runs to 23:59:59 on
				// the day after tomorrow.
				var to = DateTime.Today.AddDays(daysAhead + 1).AddSeconds(-1);
				return Eldadex_Common_Portable.Despatch.List(from, to, statusList);
			});

			var items = _despatches
				.OrderBy(d => d.RequiredDate)
				.Select(d => new TwoLineItem(
					d.ID,
					$"{d.Number} — {d.CustomerName}",
					$"{d.DepotName} | {d.RequiredDate:dd/MM/yyyy}"))
				.ToList();

			cvDespatches.ItemsSource = items;
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", ex.Message + "\n(DespatchList.Load)", "OK");
		}
		finally
		{
			SetBusy(false);
		}
	}

	private async void Despatch_Tapped(object sender, TappedEventArgs e)
	{
	    if (sender is Frame frame && frame.BindingContext is TwoLineItem selected)
        {
            SetBusy(true);
        	try
        	{
                // If loading throws, navigation is skipped and an alert is shown instead.
                AppState.SelectedDespatch = await Task.Run(() => Eldadex_Common_Portable.Despatch.Load(selected.ID));
                await Shell.Current.GoToAsync("DespatchLinesPage");
        	}
        	catch (Exception ex)
        	{
        		await DisplayAlert("Error", ex.Message + "\n(DespatchList.Select)", "OK");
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
