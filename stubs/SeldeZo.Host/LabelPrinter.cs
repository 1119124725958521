// Stand-in for the warehouse's network label printer: listens on this machine and prints the text
// fields of each ZPL label it receives.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SeldeZo.Host;

internal sealed class LabelPrinter : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LabelPrinter() => _listener.Start();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Reads every label sent so far, one line each: its ^FD fields joined by " | ".</summary>
    public IEnumerable<string> Received()
    {
        while (_listener.Pending())
        {
            using var client = _listener.AcceptTcpClient();
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            string zpl = reader.ReadToEnd();
            var fields = Regex.Matches(zpl, @"\^FD(.*?)\^FS").Select(m => m.Groups[1].Value);
            yield return "PRINTER: " + string.Join(" | ", fields);
        }
    }

    public void Dispose() => _listener.Stop();
}
