// Stand-in for the BelsaLia servers, for tests and local runs only. It listens on 127.0.0.1 at the
// port given on its command line, serves the update feed as static files from a folder (GET), and
// refuses every licence API request (POST under /api/license/) with "requires_subscription". It
// never issues an entitlement token.
using System.Net;
using System.Text;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: BelsaLiaServer <port> [feed-folder (default stubs/update-feed)]");
    return 2;
}

var feedRoot = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("stubs", "update-feed"));
var prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Listening on {prefix} (feed: {feedRoot})");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    try
    {
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        if (path.StartsWith("/api/license/", StringComparison.OrdinalIgnoreCase))
        {
            Reply(response, 403, "application/json",
                "{\"success\":false,\"code\":\"requires_subscription\",\"message\":\"A subscription is required to use this app.\"}");
            return;
        }

        var file = Path.GetFullPath(Path.Combine(feedRoot, path.TrimStart('/')));
        if (request.HttpMethod != "GET" || !file.StartsWith(feedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            Reply(response, 404, "text/plain", "Not found");
            return;
        }

        var body = File.ReadAllBytes(file);
        response.StatusCode = 200;
        response.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
    }
    finally
    {
        Console.WriteLine($"{request.HttpMethod} {request.Url?.AbsolutePath} -> {response.StatusCode}");
        response.Close();
    }
}

static void Reply(HttpListenerResponse response, int status, string contentType, string text)
{
    var body = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status;
    response.ContentType = contentType;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body);
}
