/*
 * Exercises the entitlement lookup and the connectivity probe against real loopback sockets. The
 * entitlement tests run in the server collection, whose fixture points CYVIVAN_SERVER_URL at a
 * local server. A test that changes that variable restores it, so later tests in the collection
 * still reach the server. Injected credentials and an HttpMessageHandler let one test answer as a
 * paying store and inspect the request that was sent.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Core.Services;

namespace Tests.Core;

[Collection(ServerCollection.Name)]
public class OnlineEntitlementTests
{
    [Fact]
    public async Task StandInCredentialsReachTheStoreWhichAnswersUnpaid()
    {
        var result = await new EntitlementService().CheckEntitlementsAsync("MG1A000000000042");
        Assert.False(result.Success);
        Assert.Equal("Server error: PaymentRequired", result.ErrorMessage);

        // Pointing the URL at a port where nothing listens makes the credential fetch fail before
        // any entitlement request is made.
        string origin = Environment.GetEnvironmentVariable("CYVIVAN_SERVER_URL");
        Environment.SetEnvironmentVariable("CYVIVAN_SERVER_URL", $"http://127.0.0.1:{ServerFixture.FreePort()}");
        try
        {
            var down = await new EntitlementService().CheckEntitlementsAsync("MG1A000000000042");
            Assert.Equal("Could not retrieve API credentials.", down.ErrorMessage);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CYVIVAN_SERVER_URL", origin);
        }
    }

    /// <summary>
    /// Supplies a fixed key and secret to the service instead of having it fetch them.
    /// </summary>
    private sealed class Credentials : IApiCredentialsProvider
    {
        public Task<ApiCredentials> GetCredentialsAsync() => Task.FromResult(new ApiCredentials { ConsumerKey = "ck_1", ConsumerSecret = "cs_1" });
    }

    /// <summary>
    /// Records the request it receives and answers 200 with an entitlement code that encrypts the
    /// serial and the password 7391.
    /// </summary>
    private sealed class PaidStore : HttpMessageHandler
    {
        public HttpRequestMessage Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(SecurityTests.Response(SecurityTests.Code("MG1A000000000042:7391"))),
            });
        }
    }

    [Fact]
    public async Task APaidAnswerForTheSerialGivesItsPassword()
    {
        var store = new PaidStore();

        var result = await new EntitlementService(new HttpClient(store), new Credentials()).CheckEntitlementsAsync("MG1A000000000042");

        Assert.True(result.Success);
        Assert.Equal("7391", result.UnlockPassword);
        // The serial goes into the request path with a trailing slash, and the injected
        // credentials go into a Basic Authorization header.
        Assert.EndsWith("/MG1A000000000042/", store.Request.RequestUri!.AbsolutePath);
        Assert.Equal("Basic Y2tfMTpjc18x", store.Request.Headers.Authorization!.ToString());
    }
}

public class ConnectivityTests
{
    [Fact]
    public void ProbeAnswersOnlyWhereSomethingListens()
    {
        // Binding port 0 lets the OS choose a free port for the probe target.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        string previous = Environment.GetEnvironmentVariable("CYVIVAN_CONNECTIVITY_PROBE");
        try
        {
            Environment.SetEnvironmentVariable("CYVIVAN_CONNECTIVITY_PROBE", $"127.0.0.1:{port}");
            using var service = new InternetConnectivityService();
            // The probe runs only where an Ethernet or Wi-Fi adapter that is up has a gateway.
            bool hasGateway = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
                && n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0);
            Assert.Equal(hasGateway, service.CheckConnection());

            // With the listener stopped, nothing accepts on the port, so the check fails whether
            // or not a gateway exists.
            listener.Stop();
            Assert.False(service.CheckConnection());
        }
        finally
        {
            listener.Stop();
            Environment.SetEnvironmentVariable("CYVIVAN_CONNECTIVITY_PROBE", previous);
        }
    }
}
