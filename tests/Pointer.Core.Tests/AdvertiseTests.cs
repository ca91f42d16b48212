using System.Diagnostics;

namespace Pointer.Core.Tests;

/// <summary>Job 9: advertise on the network (dns-sd from stubs/, Avahi on loopback).</summary>
public class AdvertiseTests
{
    static string Browse()
    {
        var info = new ProcessStartInfo("avahi-browse", "-rpt " + PointerProtocol.ServiceType) { RedirectStandardOutput = true };
        using var browse = Process.Start(info)!;
        var output = browse.StandardOutput.ReadToEnd();
        browse.WaitForExit();
        return output;
    }

    /// <summary>Avahi's resolved line for the service, or null when it is not listed.</summary>
    static string? Resolved(string name) =>
        Browse().Split('\n').FirstOrDefault(line => line.StartsWith('=') && line.Contains($";{name};"));

    static bool WaitFor(Func<bool> done)
    {
        var deadline = DateTime.UtcNow + Phone.Timeout;
        while (!done())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    [Fact]
    public void ServiceIsListedWithItsPortAndTxtUntilDisposed()
    {
        var name = $"pointer-test-{Environment.ProcessId}";
        var advertiser = new DnsSdToolAdvertiser();

        advertiser.Start(name, 48123, Advertising.Txt(Host.MacId));

        string? line = null;
        Assert.True(WaitFor(() => (line = Resolved(name)) is not null));
        Assert.Contains(";48123;", line);
        Assert.Contains($"\"id={Host.MacId}\"", line);
        Assert.Contains("\"v=1\"", line);
        Assert.Contains("\"os=windows\"", line);

        advertiser.Dispose();

        Assert.True(WaitFor(() => !Browse().Contains($";{name};")));
    }
}
