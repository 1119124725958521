using System.Net.Sockets;
using System.Text;
using Eldadex_Common_Portable;

namespace SeldeZo.Services
{
    /// <summary>Prints pallet labels on the warehouse's network label printer, in ZPL.</summary>
    public static class PrinterService
    {
        /// <summary>
        /// Sends the pallet's label to AppState's printer host and port. A failure throws; the
        /// pages catch it where they mean to.
        /// </summary>
        public static void Print(Pallet pallet)
        {
            var product = Product.Load(pallet.Product);
            string label =
                "^XA\n" +
                $"^FO40,30^A0N,60,60^FDPallet {pallet.Number}^FS\n" +
                $"^FO40,110^BY3^BCN,120,Y,N,N^FD{pallet.Number}^FS\n" +
                $"^FO40,290^A0N,40,40^FD{product.ProductCode} {product.Name}^FS\n" +
                $"^FO40,350^A0N,40,40^FDQty: {pallet.CurrentQuantity}^FS\n" +
                $"^FO40,410^A0N,40,40^FD{DateTime.Now:dd/MM/yyyy}^FS\n" +
                "^XZ\n";

            using var client = new TcpClient(AppState.PrinterHost, AppState.PrinterPort);
            using var stream = client.GetStream();
            byte[] bytes = Encoding.UTF8.GetBytes(label);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
