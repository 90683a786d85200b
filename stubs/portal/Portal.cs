// Stand-in for the helloShield portal, a server these machines don't have: a small HttpListener
// server on 127.0.0.1 with the app page and the alerts API that the app reads. Alerts are raised
// with a POST to the same API. Run: mono Portal.exe PORT [TOKEN]
using System.Net;
using System.Text;
using System.Text.Json;

namespace HelloShieldPortal;

public sealed class Portal
{
    private readonly HttpListener listener = new();
    private readonly List<Dictionary<string, object?>> alerts = new();

    public Portal(int port, string token)
    {
        Url = $"http://127.0.0.1:{port}/shield/";
        Token = token;
        listener.Prefixes.Add(Url);
    }

    public string Url { get; }
    public string Token { get; }

    public static void Main(string[] args)
    {
        var portal = new Portal(int.Parse(args[0]), args.Length > 1 ? args[1] : (Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")).Substring(0, 40));
        portal.Start();
        Console.WriteLine(portal.Url);
        Console.WriteLine("token " + portal.Token);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                try { Answer(ctx.Request, ctx.Response); }
                catch (Exception ex) { Reply(ctx.Response, 400, "text/plain", ex.Message); }
            }
        });
    }

    public void Stop() => listener.Close();

    private void Answer(HttpListenerRequest req, HttpListenerResponse res)
    {
        var path = req.Url.AbsolutePath.Substring("/shield/".Length);
        var signedIn = req.Headers["Authorization"] == "Bearer " + Token;
        if (req.HttpMethod == "GET" && path.StartsWith("app/"))
        {
            var signIn = JsonSerializer.Serialize(new { type = "signed_in", token = Token, lang = "en" });
            Reply(res, 200, "text/html", "<!doctype html><html><head><meta charset=\"utf-8\"><title>helloShield portal</title></head><body>" +
                "<h1>helloShield portal</h1><p>Sign in: type this line into the box at the foot of the window and press Enter: " +
                WebUtility.HtmlEncode(signIn) + "</p></body></html>");
        }
        else if (path != "appapi.php/v1/alerts") Reply(res, 404, "text/plain", "not found");
        else if (!signedIn) Reply(res, 401, "text/plain", "unauthorized");
        else if (req.HttpMethod == "GET")
        {
            var since = long.Parse(req.QueryString["since"] ?? "0");
            lock (alerts)
                Reply(res, 200, "application/json", JsonSerializer.Serialize(new
                {
                    alerts = alerts.Where(a => (long)a["t"]! >= since).Reverse(),
                    now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                }));
        }
        else if (req.HttpMethod == "POST")
        {
            using var body = JsonDocument.Parse(new StreamReader(req.InputStream).ReadToEnd());
            var a = body.RootElement;
            string id;
            lock (alerts)
            {
                id = (alerts.Count + 1).ToString();
                alerts.Add(new()
                {
                    ["id"] = id,
                    ["kind"] = a.GetProperty("kind").GetString(),
                    ["box"] = a.GetProperty("box").GetString(),
                    ["box_id"] = a.GetProperty("box_id").GetInt32(),
                    ["title"] = a.GetProperty("title").GetString(),
                    ["body"] = a.GetProperty("body").GetString(),
                    ["level"] = a.GetProperty("level").GetString(),
                    ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                });
            }
            Reply(res, 201, "application/json", JsonSerializer.Serialize(new { id }));
        }
        else Reply(res, 404, "text/plain", "not found");
    }

    private static void Reply(HttpListenerResponse res, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status;
        res.ContentType = type + "; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        res.Close();
    }
}
