using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using VGamepad.Settings.Controls;

namespace VGamepad.Settings.Views;

/// <summary>
/// Shows the mannequin and plays each <c>body:&lt;pose&gt;</c> datagram the server sends to 127.0.0.1:15321
/// while the window is open.
/// </summary>
public sealed class SimulatorWindow : Window
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 15321));
    private readonly MannequinControl _mannequin = new();

    public SimulatorWindow()
    {
        Title = "Simulator";
        Width = 360;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _mannequin;
        Closed += (_, _) => _udp.Dispose();
        _ = ListenAsync();
    }

    private async Task ListenAsync()
    {
        try
        {
            while (true)
            {
                var result = await _udp.ReceiveAsync().ConfigureAwait(false);
                var text = Encoding.ASCII.GetString(result.Buffer).Trim();
                if (text.StartsWith("body:"))
                {
                    Dispatcher.UIThread.Post(() => _mannequin.ApplyBodyMove(text[5..]));
                }
            }
        }
        catch
        {
            // The socket is closed with the window.
        }
    }
}
