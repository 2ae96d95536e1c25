/*
 * ApiServer - a small stand-in for the service's HTTP API server that this client talks to
 * (src/cores/APIRequest.cs POSTs to <base>/api/<Name>). It is NOT the real service: it works
 * purely in memory, starting from the JSON files in its data folder (accounts, regions,
 * projects), and is meant for starting the client locally and for tests. It also answers the
 * sign-up service's paths (AgentInfor/..., BasUserInfor/...) that the registration page calls,
 * and any other GET as the content hosts the client downloads text from (data/files).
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
            Task.Run(() => Serve(api, dataDir, ctx));
        }
    }

    static void Serve(Api api, string dataDir, HttpListenerContext ctx)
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
            // The sign-up service answers plain JSON objects; other GETs are content downloads;
            // everything else gets the envelope.
            answer = api.HandleSignUp(path.Trim('/'), fields);
            if (answer == null && ctx.Request.HttpMethod == "GET")
            {
                ServeText(ctx, dataDir, path);
                return;
            }
            answer ??= Envelope(api.Handle(name, fields));
        }
        catch (Exception e)
        {
            answer = Envelope(new Reply(500, e.Message, null));
        }

        try
        {
            Write(ctx, 200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(answer, JsonOut));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("response: " + e.Message);
        }
    }

    /// Stands in for the content hosts (CoreConfig.ResourceServerAddress): the file of that path
    /// under data/files as UTF-8 text, 404 when there is none, and for the carrier lookup the
    /// caller's own address, since there is no geo-IP data here.
    static void ServeText(HttpListenerContext ctx, string dataDir, string path)
    {
        string text = null;
        if (path.Equals("/API/Common/GetClientIpAddressLocation", StringComparison.OrdinalIgnoreCase))
            text = ctx.Request.RemoteEndPoint.Address + " 本地网络";
        else
        {
            string file = Path.Combine(dataDir, "files", Uri.UnescapeDataString(path).TrimStart('/'));
            if (File.Exists(file)) text = File.ReadAllText(file, Encoding.UTF8);
        }
        Write(ctx, text == null ? 404 : 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""));
    }

    static void Write(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    static Dictionary<string, object> Envelope(Reply reply) => new()
    {
        ["result"] = reply.Result,
        ["message"] = reply.Message ?? "",
        ["data"] = reply.Data,
    };

    /// Form bodies from WebClient are "k=v&k=v&" with url-encoded values. JSON bodies (the
    /// HttpWebRequest fallback) are an object of the same keys.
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
            else fields[pair.Substring(0, eq)] = WebUtility.UrlDecode(pair.Substring(eq + 1));
        }
        return fields;
    }
}

public record Reply(int Result, string Message, object Data);
