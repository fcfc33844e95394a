// Stand-in for the CA's web API (Config.linkAPI), its signing API (Config.linkAPISign, under /sign/) and the TMS
// (Config.linkTMS, GET customers/getstatustmsnew), which can't be had here. It is a small CA: at start it makes a
// root and a sub CA, signs each PKCS#10 sent to it, and keeps requests, certificates, errors, OTP links and logs in
// a store in memory, seeded from data.json. Usage: dotnet CaApi.dll <port>  (listens on 127.0.0.1 only).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? args[0] : "5080";
var store = new Store(Path.Combine(AppContext.BaseDirectory, "data.json"), port);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"CA API stand-in listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    string answer;
    try
    {
        string path = context.Request.Url.AbsolutePath.Trim('/');
        if (context.Request.HttpMethod == "GET" && path == "customers/getstatustmsnew")
        {
            lock (store) answer = store.TmsStatus(context.Request.QueryString["tokenid"]);
        }
        else
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string apiName = path.StartsWith("sign/") ? path.Substring(5) : path;
            if (context.Request.Headers["Authorization"] != store.Authorization)
                answer = "-2";
            else
                lock (store) answer = store.Handle(apiName, JsonNode.Parse(body == "" ? "{}" : body));
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex);
        context.Response.StatusCode = 500;
        answer = ex.Message;
    }
    byte[] bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.ContentType = "text/plain; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
