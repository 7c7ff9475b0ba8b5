using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Solvero.Licensing.Net10;

namespace JukeboxBingo.Tests;

public class LicensingTests
{
    // The gate keeps saved activations under LocalApplicationData (XDG_DATA_HOME on Linux): an empty temporary
    // folder keeps the user's folder untouched and leaves no saved activation that could take part.
    static LicensingTests()
    {
        var data = Directory.CreateTempSubdirectory("solvero-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // The folder serves every test in the process, so it is removed at process exit rather
        // than after each test.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(data, true);
    }

    /// <summary>
    /// Port 0 lets the operating system pick a free port. Stopping the listener frees it again, so
    /// that nothing listens there unless the test starts a server.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    /// <summary>
    /// The gate is pointed at loopback, so no check ever leaves the machine.
    /// </summary>
    static SolveroLicenseOptions Account(int port) => new() { ApiUrl = $"http://127.0.0.1:{port}/license-api/check.php", ProductId = "JukeboxBingo.Tests", AccountCode = "TEST-ACCOUNT" };

    [Fact]
    public void Check_AtTheRefusingStandIn_IsDeniedWithTheServersMessage()
    {
        // This walks up from the output folder to the first ancestor that holds the script. If no
        // ancestor does, Parent becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "solvero_licence_server.py"))) dir = dir.Parent!;
        var port = FreePort();
        // Standard error is redirected and read asynchronously, so the server's output cannot fill
        // the pipe and block it.
        var start = new ProcessStartInfo("python3") { RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(dir.FullName, "stubs", "solvero_licence_server.py"), "127.0.0.1", port.ToString() }) start.ArgumentList.Add(a);
        using var server = Process.Start(start)!;
        server.BeginErrorReadLine();
        try
        {
            // This polls until the server accepts connections, retrying 100 times at 100 ms apart
            // (about 10 s). The next failure is thrown.
            for (var t = 0; ; t++) { try { using var c = new TcpClient("127.0.0.1", port); break; } catch (SocketException) when (t < 100) { Thread.Sleep(100); } }
            var result = SolveroLicenseGate.Check(Account(port));
            Assert.False(result.Allowed);
            Assert.Contains("stand-in for the SOLVERO licence server", result.Message);
        }
        finally { server.Kill(); server.WaitForExit(); }
    }

    [Fact]
    public void Check_WithoutServerOrAccountCode_IsDenied()
    {
        // Nothing listens on a fresh free port, so the first activation fails with the connection
        // message.
        var result = SolveroLicenseGate.Check(Account(FreePort()));
        Assert.False(result.Allowed);
        Assert.StartsWith("An internet connection is required to activate this computer the first time.", result.Message);
        // Even with RequireAccountCode off, an empty account code is refused with its own message
        // and not the connection message.
        var none = SolveroLicenseGate.Check(new SolveroLicenseOptions { ApiUrl = Account(FreePort()).ApiUrl, ProductId = "JukeboxBingo.Tests", RequireAccountCode = false });
        Assert.Equal((false, "No account code was entered."), (none.Allowed, none.Message));
    }

    [Fact]
    public void OptionsLoad_RejectsMissingFileAndProductId_AndFillsDefaults()
    {
        var dir = Directory.CreateTempSubdirectory("solvero-options-").FullName;
        Assert.Throws<FileNotFoundException>(() => SolveroLicenseOptions.Load(Path.Combine(dir, "missing.xml")));
        File.WriteAllText(Path.Combine(dir, "none.xml"), "<Solvero><AppName>Jukebox Bingo</AppName></Solvero>");
        Assert.Throws<InvalidOperationException>(() => SolveroLicenseOptions.Load(Path.Combine(dir, "none.xml")));
        // ProductId is trimmed, AppName defaults to ProductId, and every other option takes its
        // default.
        File.WriteAllText(Path.Combine(dir, "min.xml"), "<Solvero><ProductId> JukeboxBingo </ProductId></Solvero>");
        var o = SolveroLicenseOptions.Load(Path.Combine(dir, "min.xml"));
        Assert.Equal(("JukeboxBingo", "JukeboxBingo", "1.0.0.0", "OnlineAccount", true, false), (o.ProductId, o.AppName, o.InstalledVersion, o.ActivationMode, o.RequireAccountCode, o.IsEtsyReceiptMode));
        Assert.Equal(("https://license.example/license-api/check.php", "https://license.example/license-api/etsy_order.php"), (o.ApiUrl, o.EtsyOrderApiUrl));
        Directory.Delete(dir, true);
    }
}
