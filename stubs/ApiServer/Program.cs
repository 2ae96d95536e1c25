/*
 * ApiServer - a small stand-in for the service's HTTP API server that this client talks to
 * (src/cores/APIRequest.cs POSTs to <base>/api/<Name>). It is NOT the real service: it works
 * purely in memory, starting from the JSON files in its data folder (accounts, regions,
 * projects), and is meant for starting the client locally and for tests. It also answers the
 * sign-up service's paths (AgentInfor/..., BasUserInfor/...) that the registration page calls.
 * This file: command line, HTTP listener, request-body parsing and the JSON response envelope.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ApiServer;

public static class Program
{
    static readonly JsonSerializerOptions JsonOut = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = null,
    };

    public static int Main(string[] args)
    {
        int port = 18121;
        string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
            else if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[++i];
        }

        var api = new Api(State.Load(dataDir));
        var listener = new HttpListener();
        string prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"ApiServer listening on http://127.0.0.1:{port}");
        Console.Out.Flush();

        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception e) { Console.Error.WriteLine("listener: " + e.Message); continue; }
            Task.Run(() => Serve(api, ctx));
        }
    }

    static void Serve(Api api, HttpListenerContext ctx)
    {
        object answer;
        try
        {
            string path = ctx.Request.Url?.AbsolutePath ?? "";
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var fields = ParseBody(ctx.Request.ContentType ?? "", body);
            foreach (string key in ctx.Request.QueryString.AllKeys)
                if (key != null) fields[key] = ctx.Request.QueryString[key] ?? "";
            string name = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ? path.Substring(5).Trim('/') : "";
            // The sign-up service answers plain JSON objects; everything else gets the envelope.
            answer = api.HandleSignUp(path.Trim('/'), fields) ?? Envelope(api.Handle(name, fields));
        }
        catch (Exception e)
        {
            answer = Envelope(new Reply(500, e.Message, null));
        }

        try
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer, JsonOut);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("response: " + e.Message);
        }
    }

    static Dictionary<string, object> Envelope(Reply reply) => new()
    {
        ["result"] = reply.Result,
        ["message"] = reply.Message ?? "",
        ["data"] = reply.Data,
    };

    /// Form bodies from WebClient are "k=v&k=v&" with no url-encoding at all, so values are taken
    /// raw. JSON bodies (the HttpWebRequest fallback) are an object of the same keys.
    public static Dictionary<string, string> ParseBody(string contentType, string body)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        string trimmed = body.Trim();
        if (contentType.Contains("json", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith('{'))
        {
            if (trimmed.Length == 0) return fields;
            using var doc = JsonDocument.Parse(trimmed);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return fields;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                fields[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString() ?? "",
                    JsonValueKind.Null or JsonValueKind.Undefined => "",
                    _ => p.Value.GetRawText(),
                };
            }
            return fields;
        }

        foreach (var pair in body.Split('&'))
        {
            if (pair.Length == 0) continue;
            int eq = pair.IndexOf('=');
            if (eq < 0) fields[pair] = "";
            else fields[pair.Substring(0, eq)] = pair.Substring(eq + 1);
        }
        return fields;
    }
}

public record Reply(int Result, string Message, object Data);
