// Stand-in for Photino.NET's PhotinoWindow, for machines where the real native window cannot load.
// It is not a window: it serves the loaded page's folder to a browser on http://127.0.0.1:5080/
// (port from PHOTINO_STANDIN_PORT) and gives each served HTML page window.external.sendMessage /
// receiveMessage over a POST, so the pages talk to the program as they would in the window.
// Only the members that Program calls are here.
using System.Net;
using System.Text;

namespace Photino.NET;

public class PhotinoWindow
{
    private const string MessagePath = "/__photino/message";

    private const string BridgeScript = """
        <script>
        (function () {
            var receivers = [];
            window.external.receiveMessage = function (callback) { receivers.push(callback); };
            window.external.sendMessage = function (message) {
                fetch('/__photino/message', { method: 'POST', body: message })
                    .then(function (response) { return response.text(); })
                    .then(function (reply) { if (reply) receivers.forEach(function (receive) { receive(reply); }); });
            };
        })();
        </script>
        """;

    private readonly object _messageSync = new();
    private readonly ManualResetEventSlim _closed = new();
    private EventHandler<string>? _messageHandler;
    private string? _reply;

    /// <summary>
    /// Only stored here; Photino.NET applies both to the native window.
    /// </summary>
    public bool Maximized { get; set; }
    public string? IconFile { get; set; }

    /// <summary>
    /// Do nothing here; Photino.NET sets the window's title, size and position.
    /// </summary>
    public PhotinoWindow SetTitle(string title) => this;
    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefault) => this;
    public PhotinoWindow SetSize(int width, int height) => this;
    public PhotinoWindow Center() => this;

    public PhotinoWindow RegisterWebMessageReceivedHandler(EventHandler<string> handler)
    {
        _messageHandler += handler;
        return this;
    }

    /// <summary>
    /// Called by the message handler while a posted message is handled; the text becomes the
    /// answer to that POST.
    /// </summary>
    public PhotinoWindow SendWebMessage(string message)
    {
        // Photino.NET sends each message to the page as it is called; here only the last call
        // during a POST is answered, and a call outside one is dropped.
        _reply = message;
        return this;
    }

    /// <summary>
    /// Photino.NET loads the path into its webview; here it only names the folder to serve.
    /// </summary>
    public PhotinoWindow Load(string path)
    {
        var root = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var port = Environment.GetEnvironmentVariable("PHOTINO_STANDIN_PORT") ?? "5080";
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() => Serve(listener, root)) { IsBackground = true }.Start();
        Console.WriteLine($"Open http://127.0.0.1:{port}/{Path.GetFileName(path)} in a browser. Ctrl+C stops the program.");
        return this;
    }

    /// <summary>
    /// Returns on Ctrl+C rather than when a window is closed.
    /// </summary>
    public void WaitForClose()
    {
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            _closed.Set();
        };
        _closed.Wait();
    }

    private void Serve(HttpListener listener, string root)
    {
        while (listener.IsListening)
        {
            var context = listener.GetContext();
            try
            {
                if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == MessagePath)
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    Write(context.Response, "application/json", Encoding.UTF8.GetBytes(Dispatch(reader.ReadToEnd())));
                }
                else
                {
                    ServeFile(context, root);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// One message at a time, as the window's message thread would.
    /// </summary>
    private string Dispatch(string message)
    {
        lock (_messageSync)
        {
            _reply = null;
            _messageHandler?.Invoke(this, message);
            return _reply ?? "";
        }
    }

    private static void ServeFile(HttpListenerContext context, string root)
    {
        var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        var file = Path.GetFullPath(Path.Combine(root, relative));
        if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }

        var extension = Path.GetExtension(file).ToLowerInvariant();
        if (extension == ".html")
        {
            var html = File.ReadAllText(file);
            var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            html = head < 0 ? BridgeScript + html : html.Insert(head + "<head>".Length, BridgeScript);
            Write(context.Response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
            return;
        }

        var contentType = extension switch
        {
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
        Write(context.Response, contentType, File.ReadAllBytes(file));
    }

    private static void Write(HttpListenerResponse response, string contentType, byte[] body)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }
}
