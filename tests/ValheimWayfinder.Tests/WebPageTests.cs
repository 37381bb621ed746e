// The map page and its scripts, served from the web folder beside the DLL with an ETag.
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

public class WebPageTests : BridgeTest
{
    /// <summary>
    /// The web folder is resolved next to the plugin assembly, so the expected bytes are read from
    /// the same files the server reads.
    /// </summary>
    private static readonly string Web = Path.Combine(Path.GetDirectoryName(typeof(ValheimWayfinder.Plugin).Assembly.Location), "web");

    /// <summary>
    /// Adds If-None-Match without header validation, so any tag text reaches the server unchanged,
    /// including one that matches nothing; the one-argument Get comes from BridgeTest.
    /// </summary>
    private HttpResponseMessage Get(string path, string etag)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Url(path));
        request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        return Send(request);
    }

    [Theory]
    [InlineData("/", "index.html", "text/html")]
    [InlineData("/app.mjs", "app.mjs", "text/javascript")]
    [InlineData("/core.mjs", "core.mjs", "text/javascript")]
    public void ThePageIsServedWithAnETagAndA304WhenUnchanged(string path, string file, string type)
    {
        Load();
        Play(1f);
        var page = Get(path);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal(type, page.Content.Headers.ContentType.MediaType);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Web, file)), Bytes(page));
        string etag = page.Headers.ETag.Tag;

        // Sending back the tag from the first response must give 304 with an empty body, while a
        // tag that matches no file ("0-0") must still get the full 200 response.
        var again = Get(path, etag);
        Assert.Equal(HttpStatusCode.NotModified, again.StatusCode);
        Assert.Empty(Bytes(again));
        Assert.Equal(HttpStatusCode.OK, Get(path, "\"0-0\"").StatusCode);
    }

    [Fact]
    public void OnlyThePagesOwnFilesAreServed()
    {
        Load();
        Play(1f);
        // The DLL sits beside the web folder, and style.css is not one of the page's files; both
        // must give 404, so only the listed page files are ever returned.
        Assert.Equal(HttpStatusCode.NotFound, Get("/ValheimWayfinder.dll").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, Get("/style.css").StatusCode);
    }
}
