// A small working replacement for the order server, which can't be had here. Bound to 127.0.0.1 on the
// port it is given, it serves the orders in the folder it is given, one subfolder per order hash:
// GET /xmloutput.php?q=HASH answers that order's XML, built from the subfolder's tree, and
// GET /files/HASH/<path> answers each file that it lists. An unknown hash or file answers 404.
// Usage: dotnet OrderServer.dll PORT ORDERS_FOLDER
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

string orders = Path.GetFullPath(args[1]);
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("Serving the orders in " + orders + " at http://127.0.0.1:" + args[0] + "/");

while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    string path = context.Request.Url.AbsolutePath;
    string hash = context.Request.QueryString["q"];
    string file = path.StartsWith("/files/") ? Path.GetFullPath(Path.Combine(orders, Uri.UnescapeDataString(path.Substring(7)))) : "";
    if (path == "/xmloutput.php" && Directory.GetDirectories(orders).Select(Path.GetFileName).Contains(hash))
    {
        // Order.ProcessXML reads a <download> root of nested folders, each file's URL its first child.
        var xml = new XElement("download", Entries(new DirectoryInfo(Path.Combine(orders, hash)), "files/" + Uri.EscapeDataString(hash)));
        byte[] body = Encoding.UTF8.GetBytes(xml.ToString());
        response.ContentType = "text/xml";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    else if (file.StartsWith(orders + Path.DirectorySeparatorChar) && File.Exists(file))
    {
        using var stream = File.OpenRead(file);
        response.ContentLength64 = stream.Length;
        stream.CopyTo(response.OutputStream);
    }
    else
    {
        response.StatusCode = 404;
    }
    Console.WriteLine(response.StatusCode + " " + context.Request.Url.PathAndQuery);
    response.Close();
}

// Files first, then folders, each by name; names and URLs are escaped as the server sends them.
static object[] Entries(DirectoryInfo folder, string url) =>
    folder.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal)
        .Select(f => new XElement("file", new XAttribute("name", Uri.EscapeDataString(f.Name)),
            new XElement("url", url + "/" + Uri.EscapeDataString(f.Name))))
        .Concat<object>(folder.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal)
            .Select(d => new XElement("folder", new XAttribute("name", d.Name), Entries(d, url + "/" + Uri.EscapeDataString(d.Name)))))
        .ToArray();
