/*
 * Builds the app's Shell and registers eleven page types as navigation routes, each keyed by
 * nameof so that the route string matches the class name.
 */
using SeldeZo.Pages.Consignment;
using SeldeZo.Pages.Despatch;
using SeldeZo.Pages.Pallet;

namespace SeldeZo
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // Every page that the pages push, under the name that they push it with.
            Routing.RegisterRoute(nameof(PalletDetailsPage), typeof(PalletDetailsPage));
            Routing.RegisterRoute(nameof(PalletMovePage), typeof(PalletMovePage));
            Routing.RegisterRoute(nameof(PalletSplitPage), typeof(PalletSplitPage));
            Routing.RegisterRoute(nameof(PalletBookInPage), typeof(PalletBookInPage));
            // Renaming a page class renames its route too, so any GoToAsync call that spells the
            // name as a string literal must change with it.
            Routing.RegisterRoute(nameof(ConsignmentListPage), typeof(ConsignmentListPage));
            Routing.RegisterRoute(nameof(ConsignmentLinesPage), typeof(ConsignmentLinesPage));
            Routing.RegisterRoute(nameof(ConsignmentPalletPage), typeof(ConsignmentPalletPage));
            Routing.RegisterRoute(nameof(ConsignmentPalletAllocationPage), typeof(ConsignmentPalletAllocationPage));
            Routing.RegisterRoute(nameof(DespatchListPage), typeof(DespatchListPage));
            Routing.RegisterRoute(nameof(DespatchLinesPage), typeof(DespatchLinesPage));
            Routing.RegisterRoute(nameof(DespatchPalletPage), typeof(DespatchPalletPage));
        }
    }
}
