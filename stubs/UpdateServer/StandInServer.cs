// Stands in for the maker's update server and store API, on 127.0.0.1 only: it serves a release folder,
// a secrets blob of its own and an entitlement API that answers every serial as unpaid. It is a billing
// stand-in: it never answers paid, and it can't sign manifests with the product's key.
using System.Net;
using System.Text;
using Core.Constants;
using Core.Utils;

namespace UpdateServer;

public sealed class StandInServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();
    private readonly byte[] _secrets;
    private readonly string _authorization;
    // The paths the clients ask for, taken from UrlConstants whatever host it names.
    private readonly string _secretsPath = new Uri(UrlConstants.GetSecretsUrl()).AbsolutePath;
    private readonly string _entitlementsPath = new Uri(UrlConstants.GetEntitlementsUrl()).AbsolutePath + "/";

    public StandInServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");

        // Its own API credentials, made at start and handed out only inside the protected blob.
        string key = "ck_" + Guid.NewGuid().ToString("N");
        string secret = "cs_" + Guid.NewGuid().ToString("N");
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{key}:{secret}"));
        string blob = Path.GetTempFileName();
        SecurityUtils.CreateProtectedSecret(key, secret, blob);
        _secrets = File.ReadAllBytes(blob);
        File.Delete(blob);
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        string file = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
        var response = context.Response;

        if (path == _secretsPath)
            response.OutputStream.Write(_secrets);
        else if (path.StartsWith(_entitlementsPath))
            response.StatusCode = context.Request.Headers["Authorization"] == _authorization
                ? (int)HttpStatusCode.PaymentRequired
                : (int)HttpStatusCode.Unauthorized;
        else if (file.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(file))
            response.OutputStream.Write(File.ReadAllBytes(file));
        else
            response.StatusCode = (int)HttpStatusCode.NotFound;

        response.Close();
    }
}
