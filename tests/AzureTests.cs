/*
 * Runs an in-memory Azurite blob server as a fixture shared by the test class. The server is
 * started on a free port, and the code waits until it reports it is listening. It then signs an
 * account SAS with the development key and creates a container jpk. Each test writes a fresh temp
 * file and calls SendJpkBlobToAzure as the host would. It checks the return code and the
 * message-box caption, and on success it downloads the blob to compare bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static HostCalls;

// Azurite (npm: azurite) zastępuje Azure Blob Storage; kontener podpisany SAS konta deweloperskiego
public sealed class Azurite : IDisposable
{
    private const string DevelopmentKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    private readonly Process server;
    internal readonly string Container;
    internal readonly string Sas;

    public Azurite()
    {
        // Port 0 lets the operating system pick a free port, and the listener is stopped so
        // azurite can bind to it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        server = Process.Start(new ProcessStartInfo("azurite-blob", "--blobHost 127.0.0.1 --blobPort " + port + " --inMemoryPersistence --disableTelemetry")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        string line;
        // Waiting for the readiness line keeps the container request from racing the server start,
        // and the loop also ends if the output closes.
        while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("successfully listens"))
        {
        }
        string expiry = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        // This is the account-SAS string to sign: account, permissions rwc, service b, resource
        // types sco, empty start, expiry, empty IP and protocol, version, and a trailing newline.
        // Its fields must match the query built below.
        string toSign = "devstoreaccount1\nrwc\nb\nsco\n\n" + expiry + "\n\n\n2019-12-12\n";
        string signature = Convert.ToBase64String(new HMACSHA256(Convert.FromBase64String(DevelopmentKey)).ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        Sas = "sv=2019-12-12&ss=b&srt=sco&sp=rwc&se=" + Uri.EscapeDataString(expiry) + "&sig=" + Uri.EscapeDataString(signature);
        Container = "http://127.0.0.1:" + port + "/devstoreaccount1/jpk";
        // A PUT with restype=container creates the container, and in-memory persistence means it
        // does not exist yet.
        new WebClient().UploadData(Container + "?restype=container&" + Sas, "PUT", new byte[0]);
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }
}

public unsafe class AzureTests : IClassFixture<Azurite>, IDisposable
{
    private readonly Azurite azurite;
    /// <summary>
    /// Each test gets its own file holding 16 random bytes, which is deleted in Dispose.
    /// </summary>
    private readonly string file = Path.GetTempFileName();

    public AzureTests(Azurite azurite)
    {
        this.azurite = azurite;
        File.WriteAllBytes(file, Guid.NewGuid().ToByteArray());
    }

    public void Dispose()
    {
        File.Delete(file);
    }

    [Fact]
    public void SendJpkBlobToAzureStoresTheFile()
    {
        string blob = azurite.Container + "/jpk.zip.aes?" + azurite.Sas;

        Assert.Equal(0, CallClosingMessageBox(() => Module1.SendJpkBlobToAzure(Ansi(blob), Ansi(file)), out string caption));
        Assert.Null(caption);

        Assert.Equal(File.ReadAllBytes(file), new WebClient().DownloadData(blob));
    }

    [Fact]
    public void RefusedUploadEndsInMessageAndMinusOne()
    {
        // Without the SAS query the upload is refused, and the function answers -1 after a message
        // box with this caption.
        Assert.Equal(-1, CallClosingMessageBox(() => Module1.SendJpkBlobToAzure(Ansi(azurite.Container + "/bez-podpisu.aes"), Ansi(file)), out string caption));
        Assert.Equal("SendJpkBlobToAzure1", caption);
    }
}
