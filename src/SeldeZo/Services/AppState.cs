using Eldadex_Common_Portable;

namespace SeldeZo.Services
{
    /// <summary>
    /// State that the pages share while the app runs. Plain static properties: MAUI's Preferences
    /// has no platform behind it here.
    /// </summary>
    public static class AppState
    {
        public static User? CurrentUser { get; set; }

        public static Consignment? SelectedConsignment { get; set; }
        public static Consignment_Detail? SelectedConsignmentDetail { get; set; }

        /// <summary>The lot, pallets and tray total that the pallet page leaves for the allocation page.</summary>
        public static Consignment_Lot? PendingConsignmentLot { get; set; }
        public static List<Pallet>? PendingPallets { get; set; }
        public static int PendingTrayTotal { get; set; }

        public static Despatch? SelectedDespatch { get; set; }
        public static Despatch_Detail? SelectedDespatchDetail { get; set; }

        /// <summary>How many days after today the despatch list reaches.</summary>
        public static int DespatchDaysAhead { get; set; } = 3;

        /// <summary>The network label printer that PrinterService sends to.</summary>
        public static string PrinterHost { get; set; } = "localhost";
        public static int PrinterPort { get; set; } = 9100;
    }
}
