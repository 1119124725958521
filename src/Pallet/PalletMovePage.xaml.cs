/*
 * Lets an operator look up a pallet by its number, see its product, source and current location,
 * and reassign it to one cold store, one production line or neither. The search handler parses the
 * number and loads the pallet off the UI thread. It rejects pallets that are missing or that fail
 * PalletValidationService, and hands the rest to LoadPalletUIAsync, which fills the labels and
 * both pickers. The move handler then reads the shared _pallet, _coldStores and _productionLines,
 * so it only acts after a successful search. It clears _pallet once the save succeeds.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;

namespace SeldeZo.Pages.Pallet;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PalletMovePage : ContentPage
{
	/// <summary>
	/// Set by a successful search and reset to null after validation fails or a move is saved; the
	/// move handler does nothing while it is null.
	/// </summary>
	private Eldadex_Common_Portable.Pallet? _pallet;
	/// <summary>
	/// Kept in the same order as pkrColdStore's items after the placeholder, so picker index N maps
	/// to element N-1.
	/// </summary>
	private List<ColdStore.ListItem> _coldStores = [];
	/// <summary>
	/// Same index mapping as _coldStores, for pkrProductionLine.
	/// </summary>
	private List<Production_Line.ListItem> _productionLines = [];

	public PalletMovePage()
	{
		InitializeComponent();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		// Focusing on appearing lets a number be typed without tapping the field first.
		txtPalletNumber.Focus();
	}

	private void txtPalletNumber_Completed(object? sender, EventArgs e)
	{
		// Pressing Go on the keypad runs the same search as the button, and not while it is disabled.
		if (!btnSearch.IsEnabled) return;
		btnSearch_Clicked(sender!, e);
	}

	private async void btnSearch_Clicked(object sender, EventArgs e)
	{
		// The text is trimmed before parsing, so " 1234 " gives 1234, while empty text or "12a"
		// only shows an alert and never sets the page busy.
		if (!int.TryParse(txtPalletNumber.Text?.Trim(), out int number))
		{
			await DisplayAlert("Invalid", "Please enter a valid pallet number.", "OK");
			return;
		}

		SetBusy(true);
		// Old details are hidden and the entry cleared before loading, so a failed lookup leaves
		// an empty page rather than the previous pallet.
		frmDetails.IsVisible = false;
		frmMove.IsVisible = false;
		txtPalletNumber.Text = string.Empty;

		try
		{
			_pallet = await Task.Run(() => Eldadex_Common_Portable.Pallet.Load(number));
			// A pallet whose ID is empty is treated as not found, the same as null.
			if (_pallet is null || _pallet.ID == Guid.Empty)
			{
				await DisplayAlert("Not Found", "Pallet number not found.", "OK");
				return;
			}

			var (canUse, reason) = PalletValidationService.PalletUsable(_pallet);
			if (!canUse)
			{
				await DisplayAlert("Invalid", reason, "OK");
				// Dropping the rejected pallet stops the move button from acting on it.
				_pallet = null;
				return;
			}

			await LoadPalletUIAsync();
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", ex.Message + "\n(PalletMove.Search)", "OK");
		}
		finally
		{
			// Runs on every path, including the early returns, so the buttons are always
			// re-enabled.
			SetBusy(false);
		}
	}

	private async Task LoadPalletUIAsync()
	{
		// Fetch pallet details.
		var product = await Task.Run(() => Product.Load(_pallet!.Product));

		string supplierText = string.Empty;
		string locationText = string.Empty;

		// Supplier text comes from the consignment if there is one, otherwise from the production
		// order; with neither it stays empty, and the location text follows the same pattern.
		if (_pallet!.ConsignmentHeader != Guid.Empty)
		{
			var consignment = await Task.Run(() => Eldadex_Common_Portable.Consignment.Load(_pallet.ConsignmentHeader));
			var supplier = await Task.Run(() => Supplier.Load(consignment.Supplier));
			supplierText = supplier.Name;
		}
		else if (_pallet.Production != Guid.Empty)
		{
			var prodOrder = await Task.Run(() => Production_Order.Load(_pallet.Production));
			supplierText = $"Production Order: {prodOrder.Number}";
		}

		if (_pallet.ColdStore != Guid.Empty)
		{
			var cs = await Task.Run(() => ColdStore.Load(_pallet.ColdStore));
			locationText = cs.Name;
		}
		else if (_pallet.ProductionLine != Guid.Empty)
		{
			var pl = await Task.Run(() => Production_Line.Load(_pallet.ProductionLine));
			locationText = pl.Name;
		}

		// Populate cold store pickers.
		_coldStores = await Task.Run(() => ColdStore.List(true));
		_productionLines = await Task.Run(() => Production_Line.List(true));

		// Set pallet details.
		lblPalletNumber.Text = _pallet.Number.ToString();
		lblProductCode.Text = product.ProductCode;
		lblProductName.Text = product.Name;
		lblCurrentQty.Text = _pallet.CurrentQuantity.ToString();
		lblSupplier.Text = supplierText;
		lblLocation.Text = locationText;

		// Set cold store pickers.
		pkrColdStore.ItemsSource = new List<string> { "-- Select Cold Store --" }
			.Concat(_coldStores.Select(cs => cs.Name)).ToList();
		// Both pickers start with a placeholder at index 0, which is why selections are offset by
		// one here and in the move handler.
		pkrProductionLine.ItemsSource = new List<string> { "-- Select Production Line --" }
			.Concat(_productionLines.Select(l => l.Name)).ToList();

		// Pre-select current location
		if (_pallet.ColdStore != Guid.Empty)
		{
			// If the pallet's cold store is at index 2 of _coldStores, the picker selects 3; a
			// store missing from the list (FindIndex gives -1) leaves the picker unchanged.
			int csIndex = _coldStores.FindIndex(cs => cs.ID == _pallet.ColdStore);
			if (csIndex >= 0) pkrColdStore.SelectedIndex = csIndex + 1;
		}
		else if (_pallet.ProductionLine != Guid.Empty)
		{
			int plIndex = _productionLines.FindIndex(l => l.ID == _pallet.ProductionLine);
			if (plIndex >= 0) pkrProductionLine.SelectedIndex = plIndex + 1;
		}

		// Show UI elements
		frmDetails.IsVisible = true;
		frmMove.IsVisible = true;
	}

	private void pkrColdStore_SelectedIndexChanged(object? sender, EventArgs e)
	{
		// Choosing a real entry resets the other picker to its placeholder, so at most one
		// destination is chosen; the reset fires the other handler with index 0, which does
		// nothing, so it does not bounce back.
		if (pkrColdStore.SelectedIndex > 0)
			pkrProductionLine.SelectedIndex = 0;
	}

	private void pkrProductionLine_SelectedIndexChanged(object? sender, EventArgs e)
	{
		if (pkrProductionLine.SelectedIndex > 0)
			pkrColdStore.SelectedIndex = 0;
	}

	private async void btnMovePallet_Clicked(object sender, EventArgs e)
	{
		if (_pallet is null) return;

		SetBusy(true);
		try
		{
			// Remove from the despatch pallets if present.
			string movedType = string.Empty;
			string movedName = string.Empty;

			// Despatch removal runs before the move so the pallet is back on stock before it gets
			// a new location. A despatch pallet that was not found has an empty ID. Its quantity comes
			// off the despatch line, and a despatch left short is in progress again. The new status
			// is stored only by the Save below, together with the location.
			Despatch_Pallet despatchPallet = await Task.Run(() => Despatch_Pallet.Load(_pallet));
			if (despatchPallet.ID != Guid.Empty)
			{
				await Task.Run(() => DespatchService.TakeOff(despatchPallet, _pallet));
				_pallet.Status = await Task.Run(() => Status.Load("ONSTOCK", "PALLET").ID);
				await Task.Run(() => _pallet.Log(AppState.CurrentUser!, "Pallet has been removed from despatch", "Un-Despatched"));
			}

			// Move the pallet.
			if (pkrColdStore.SelectedIndex > 0)
			{
				// Move to cold store.
				var selected = _coldStores[pkrColdStore.SelectedIndex - 1];
				// Clearing the other ID keeps the pallet at a single location.
				_pallet.ColdStore = selected.ID;
				_pallet.ProductionLine = Guid.Empty;
				movedType = "Cold Store";
				movedName = selected.Name;
				await Task.Run(() => _pallet.Log(AppState.CurrentUser!, "Pallet moved to Cold Store: " + movedName, "Pallet Moved"));
			}
			else if (pkrProductionLine.SelectedIndex > 0)
			{
				// Move to production line.
				var selected = _productionLines[pkrProductionLine.SelectedIndex - 1];
				_pallet.ProductionLine = selected.ID;
				_pallet.ColdStore = Guid.Empty;
				movedType = "Production Line";
				movedName = selected.Name;
				await Task.Run(() => _pallet.Log(AppState.CurrentUser!, "Pallet moved to Production Line: " + movedName, "Pallet Moved"));
			}
			else
			{
				// No location selected - just clear both.
				_pallet.ColdStore = Guid.Empty;
				_pallet.ProductionLine = Guid.Empty;
				movedType = "No Location";
				movedName = string.Empty;
				await Task.Run(() => _pallet.Log(AppState.CurrentUser!, "Pallet moved to no location", "Pallet Moved"));
			}

			// This single save stores the status and the new location together; if it throws,
			// _pallet stays loaded and the details stay visible.
			await Task.Run(() => _pallet.Save(AppState.CurrentUser!));
			await DisplayAlert("Moved", $"Pallet {_pallet.Number} moved to {movedType} {movedName}.", "OK");

			// Clear the page
			frmDetails.IsVisible = false;
			frmMove.IsVisible = false;
			_pallet = null;
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", ex.Message + "\n(PalletMove.Move)", "OK");
		}
		finally
		{
			SetBusy(false);
		}
	}

	/// <summary>
	/// Both buttons toggle together, and txtPalletNumber_Completed checks btnSearch.IsEnabled, so a
	/// keypad search is blocked while busy as well.
	/// </summary>
	private void SetBusy(bool busy)
	{
		activityIndicator.IsRunning = busy;
		activityIndicator.IsVisible = busy;
		btnSearch.IsEnabled = !busy;
		btnMovePallet.IsEnabled = !busy;
	}
}
