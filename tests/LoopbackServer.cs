/*
 * Runs an HttpListener on a free loopback port and serves files written under a temporary root, so
 * that tests can reach manifests and downloads over real HTTP. Put and PutText write a file at a
 * URL path, and Profile points a product's two manifest URLs at this server. ServeAsync accepts
 * requests in a loop and answers each on the thread pool, which is why Requests is locked when an
 * entry is added. Dispose closes the listener, which ends the loop, and deletes the root.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AlleVan.WowLauncher.Core;

namespace AlleVan.WowLauncher.Tests;

/// <summary>
/// Serves a temporary folder on 127.0.0.1, answering "Range: bytes=N-" with 206 unless
/// IgnoreRange is set, and records each request's path and Range header.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Root { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Url { get; }
    public bool IgnoreRange { get; set; }
    public List<string> Requests { get; } = [];

    public LoopbackServer()
    {
        // Port 0 lets the system pick a free port for the listener to take over.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // HttpListener prefixes must end in a slash, and so does every URL built from this one.
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Not awaited: the accept loop runs in the background until the listener is closed.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Keeps every other field of the given profile and redirects only the two manifest URLs to the
    /// paths the tests write with PutText.
    /// </summary>
    public ProductProfile Profile(ProductProfile profile) => profile with
    {
        ManifestUrl = Url + "launcher/manifest.json",
        LauncherManifestUrl = Url + "launcher-v2/wotlk.json"
    };

    /// <summary>Puts the file on the server and returns its manifest entry.</summary>
    public ManifestFile Put(string path, byte[] content)
    {
        // Files go under files/, and the entry's Url is that path relative to the server root,
        // while Path keeps the client-relative name.
        var url = "files/" + path;
        PutBytes(url, content);
        // Sha256 is the uppercase hex that Convert.ToHexString produces.
        return new ManifestFile { Path = path, Url = url, Size = content.Length, Sha256 = Convert.ToHexString(SHA256.HashData(content)) };
    }

    public void PutText(string url, string text) => PutBytes(url, Encoding.UTF8.GetBytes(text));

    private void PutBytes(string url, byte[] content)
    {
        var file = Path.Combine(Root, url);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, content);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and returning then ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request gets its own task, so a silent or slow answer doesn't hold up the next
            // accept.
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var range = context.Request.Headers["Range"];
        // Entries look like "/files/Data/patch-C.MPQ bytes=11-", or the bare path when no Range
        // header came; Trim drops the trailing space.
        lock (Requests) Requests.Add($"{path} {range}".Trim());
        var response = context.Response;
        var file = Path.Combine(Root, path.TrimStart('/'));
        if (!File.Exists(file))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }
        var bytes = File.ReadAllBytes(file);
        var from = 0;
        // With IgnoreRange set, the header is still logged but the whole file goes out with the
        // default status 200.
        if (range is not null && !IgnoreRange)
        {
            // Only the open-ended form is parsed. "bytes=11-" gives from = 11, so for a 34-byte
            // file the header reads "bytes 11-33/34" and 23 bytes are sent.
            from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
        }
        response.ContentLength64 = bytes.Length - from;
        response.OutputStream.Write(bytes, from, bytes.Length - from);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
        // Deletes every served file recursively.
        Directory.Delete(Root, true);
    }
}
