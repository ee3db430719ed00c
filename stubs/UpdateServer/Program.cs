// Stand-in for the launcher server: serves the files of one folder to the loader on 127.0.0.1.
// Usage: UpdateServer PORT FOLDER
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

string root = Path.GetFullPath(args[1]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"Serving {root} on http://127.0.0.1:{args[0]}");

while (true)
{
    var ctx = await listener.GetContextAsync();
    var res = ctx.Response;
    string path = ctx.Request.Url!.AbsolutePath;
    string rel = path.StartsWith("/files/") ? Uri.UnescapeDataString(path["/files/".Length..]) : "";
    string file = Path.GetFullPath(Path.Combine(root, rel));
    byte[] body = [];
    if (path == "/api/health")
        body = Encoding.UTF8.GetBytes("ok");
    else if (path == "/api/manifest/app")
        body = Encoding.UTF8.GetBytes(Manifest(root));
    else if (rel != "" && file.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(file))
        body = File.ReadAllBytes(file);
    else
        res.StatusCode = 404;
    res.ContentLength64 = body.Length;
    res.OutputStream.Write(body);
    res.Close();
}

static string Manifest(string root)
{
    var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f =>
    {
        string rel = Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/');
        byte[] bytes = File.ReadAllBytes(f);
        return new { path = rel, url = "/files/" + rel, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), size = bytes.LongLength };
    });
    return JsonSerializer.Serialize(new { files }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
