// Stands in for the cloud grant service's key endpoint: serves the signing key set (JWKS) over
// HTTP on 127.0.0.1, at the port a setting names.
using System.Net;
using System.Text;

namespace HostStandIn;

public sealed class KeyService : IDisposable
{
    public const string Path = "/jwks.json";

    private readonly HttpListener _listener = new();
    private readonly byte[] _body;

    public KeyService(GrantSigner signer, int port)
    {
        _body = Encoding.UTF8.GetBytes(signer.JwksJson);
        Url = new Uri($"http://127.0.0.1:{port}{Path}");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public Uri Url { get; }

    /// <summary>Starts listening and answers until <paramref name="cancellationToken"/> ends.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _listener.Start();
        using var reg = cancellationToken.Register(_listener.Stop);
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            using var response = context.Response;
            if (context.Request.Url?.AbsolutePath != Path)
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentType = "application/json";
            response.ContentLength64 = _body.Length;
            await response.OutputStream.WriteAsync(_body, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose() => _listener.Close();
}
