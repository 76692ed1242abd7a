/*
 * Site starts the example site once for every test class in the "site" collection and kills it
 * when the collection ends. Browser plays one user against it. Its HttpClient keeps a cookie
 * container, so the session cookie carries across calls. PostBack rebuilds the form from the
 * hidden inputs of the previous page and then applies the given fields on top. All calls block on
 * .Result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests;

// Starts the example site as example/start does, on free loopback ports, and stops it at the end.
public sealed class Site : IDisposable
{
    readonly Process process;
    public readonly string Root;

    public Site()
    {
        string folder = AppContext.BaseDirectory;
        // Walks up one folder per pass from the test output folder until one holds example/start.
        // That folder then serves as the script's working directory.
        while (!File.Exists(Path.Combine(folder, "example", "start")))
            folder = Path.GetDirectoryName(folder)!;
        // Binding to port 0 lets the OS choose a free port. Both listeners are held open together
        // so the two ports differ, then stopped so the script can bind them.
        var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
        foreach (var listener in listeners) listener.Start();
        int port = ((IPEndPoint)listeners[0].LocalEndpoint).Port, fastcgi = ((IPEndPoint)listeners[1].LocalEndpoint).Port;
        foreach (var listener in listeners) listener.Stop();

        Root = $"http://127.0.0.1:{port}";
        process = Process.Start(new ProcessStartInfo("bash", $"example/start {port} {fastcgi}") { WorkingDirectory = folder })!;
        try
        {
            var client = new Browser(this);
            // Polls State.aspx every 500 ms for up to three minutes. Each pass fails early if the
            // script process has already exited.
            for (var deadline = DateTime.Now.AddMinutes(3); !client.Answers("/State.aspx"); Thread.Sleep(500))
            {
                Assert.False(process.HasExited, "example/start ended");
                Assert.True(DateTime.Now < deadline, "the site did not answer");
            }
        }
        catch
        {
            // A constructor that throws returns no instance, so nothing else would kill the
            // started process.
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including processes that the script started.
        process.Kill(true);
        process.WaitForExit();
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

// One user: keeps the session cookie and posts back every hidden field of the form, as a browser does.
public sealed class Browser(Site site)
{
    /// <summary>
    /// Each Browser gets its own cookie container, so each Browser is a separate session.
    /// </summary>
    readonly HttpClient client = new(new HttpClientHandler { CookieContainer = new CookieContainer() })
    {
        DefaultRequestHeaders = { { "User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Chrome/130.0" } }
    };

    public bool Answers(string path)
    {
        try
        {
            return client.GetAsync(site.Root + path).Result.StatusCode == HttpStatusCode.OK;
        }
        catch (AggregateException)
        {
            // While the site is still starting, a refused connection surfaces from .Result as an
            // AggregateException and counts as not answering.
            return false;
        }
    }

    public string Get(string path) => Read(client.GetAsync(site.Root + path));

    public string PostBack(string path, string page, params (string Name, string Value)[] fields)
    {
        // A given field with the same name as a hidden one replaces its value, and a new name is
        // added.
        var form = Hidden(page);
        foreach (var field in fields)
            form[field.Name] = field.Value;
        return Read(client.PostAsync(site.Root + path, new FormUrlEncodedContent(form)));
    }

    static string Read(Task<HttpResponseMessage> request)
    {
        var response = request.Result;
        string body = response.Content.ReadAsStringAsync().Result;
        // The body becomes the failure message, so a server error page shows up in the test
        // output.
        Assert.True(response.StatusCode == HttpStatusCode.OK, body);
        return body;
    }

    static Dictionary<string, string> Hidden(string page)
    {
        var fields = new Dictionary<string, string>();
        // Only inputs whose attributes appear in exactly the order type, name, id, value are
        // matched. Values are HTML-decoded because they arrive attribute-encoded.
        foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            fields[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
        return fields;
    }

    /// <summary>
    /// A missing field yields "", which lets tests assert that a field is absent by comparing with
    /// "".
    /// </summary>
    public static string Field(string page, string name) => Hidden(page).GetValueOrDefault(name, "");

    /// <summary>
    /// Returns the text up to the first '&lt;' inside the element with that id, or "" if none
    /// matches.
    /// </summary>
    public static string Text(string page, string id) => Regex.Match(page, $"id=\"{id}\">([^<]*)<").Groups[1].Value;
}
