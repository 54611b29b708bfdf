/*
 * Covers DataService: training and using a tokenizer, tokenizing a dataset, downloading from a
 * catalogue, crawling pages and judging text quality. The network tests serve fixed files from a
 * LocalServer on a free loopback port. CatalogSetting points the engine at that server's catalogue
 * through an environment variable, so each test sets it before creating the AppHost. Jobs run
 * through Workspace.RunJobAsync, which waits for the job and surfaces a failure as an exception,
 * as the checksum test relies on.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TORBETEC.App.Services;
using TORBETEC.Core.Data;

namespace TORBETEC.App.Tests;

public class DataServiceTests
{
    [Fact]
    public async Task TrainsATokenizerThatEncodesTextAndGivesItBack()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var data = host.Get<DataService>();

        var encoded = await data.EncodeAsync(ws.Tokenizer.Directory, "The robot read the book.");
        var listed = await data.ListTokenizersAsync();

        Assert.True(encoded!.RoundtripOk);
        // Fewer tokens than characters shows that pieces were merged, and joining the pieces must
        // give back the exact text.
        Assert.InRange(encoded.Count, 1, "The robot read the book.".Length - 1);
        Assert.Equal("The robot read the book.", string.Concat(encoded.Pieces));
        Assert.InRange(ws.Tokenizer.VocabSize, 3, 300);
        // Only the tokenizer the workspace trained is listed, and its id is story-bpe.
        Assert.Equal("story-bpe", Assert.Single(listed.Tokenizers).TokenizerId);
    }

    [Fact]
    public async Task TokenizesADatasetThatDecodesBackToItsText()
    {
        await using var host = new AppHost();
        var ws = await Workspace.CreateAsync(host);
        var data = host.Get<DataService>();

        var inspected = await data.InspectDatasetAsync(ws.Dataset.Directory);
        // Takes 20 token ids starting at offset 5, with their decoded text, which must appear in
        // the workspace's source file.
        var sample = await data.SampleDatasetAsync(ws.Dataset.Directory, ws.Tokenizer.Directory, length: 20, offset: 5);

        Assert.All(inspected!.Splits.Values, s => Assert.True(s.Ok));
        Assert.Equal(ws.Tokenizer.TokenizerId, ws.Dataset.TokenizerId);
        Assert.True(ws.Dataset.HasValidation);
        // The dataset's total is exactly the train split's tokens plus the validation split's
        // tokens.
        Assert.Equal(ws.Dataset.TotalTokens, ws.Dataset.Train!.TokenCount + ws.Dataset.Validation!.TokenCount);
        Assert.Equal(20, sample!.Ids.Count);
        Assert.Contains(sample.Text, File.ReadAllText(ws.TextFile));
    }

    [Fact]
    public async Task DownloadsATextFromTheCatalogue()
    {
        var text = Encoding.UTF8.GetBytes(Workspace.Text);
        // The entry's sha256 is the lower-case hex SHA-256 of the exact bytes served at
        // /robot.txt, and its url robot.txt sits beside catalog.json on the same server.
        using var server = new LocalServer(new()
        {
            ["/catalog.json"] = ("application/json", Encoding.UTF8.GetBytes(
                $$"""{"datasets":[{"dataset_id":"robot","name":"Robot story","url":"robot.txt","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(text))}}"}]}""")),
            ["/robot.txt"] = ("text/plain", text),
        });
        using var catalog = new CatalogSetting(server.Url + "catalog.json");
        await using var host = new AppHost();
        var data = host.Get<DataService>();

        var entry = Assert.Single((await data.ListCatalogAsync()).Datasets);
        await Workspace.RunJobAsync(host, () => data.StartDownloadAsync(entry));
        var after = Assert.Single((await data.ListCatalogAsync()).Datasets);

        // entry was listed before the download, so it still reports false, while the fresh listing
        // after the job reports true.
        Assert.False(entry.Downloaded);
        Assert.True(after.Downloaded);
        Assert.Equal(Workspace.Text, File.ReadAllText(after.Path));
        // The downloaded file must lie inside the service's download folder.
        Assert.StartsWith(data.DownloadFolder, after.Path);
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchItsChecksumFailsAndLeavesNothing()
    {
        using var server = new LocalServer(new()
        {
            ["/catalog.json"] = ("application/json", Encoding.UTF8.GetBytes(
                $$"""{"datasets":[{"dataset_id":"robot","url":"robot.txt","sha256":"{{new string('0', 64)}}"}]}""")),
            ["/robot.txt"] = ("text/plain", Encoding.UTF8.GetBytes(Workspace.Text)),
        });
        using var catalog = new CatalogSetting(server.Url + "catalog.json");
        await using var host = new AppHost();
        var data = host.Get<DataService>();
        var entry = Assert.Single((await data.ListCatalogAsync()).Datasets);

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Workspace.RunJobAsync(host, () => data.StartDownloadAsync(entry)));

        // The failure message names SHA-256, and the download folder is left with no files, so
        // nothing from the failed download remains.
        Assert.Contains("SHA-256", failure.Message);
        Assert.Empty(Directory.GetFiles(data.DownloadFolder));
    }

    [Fact]
    public async Task CrawlsAPageServedOnThisMachineAndFollowsItsLink()
    {
        // The root page links to /hills. With MaxDepth 1 the crawl follows that one link and
        // fetches two pages, and DelaySeconds 0 adds no pause between fetches.
        using var server = new LocalServer(new()
        {
            ["/"] = ("text/html", Page("The river", "<a href=\"/hills\">hills</a>")),
            ["/hills"] = ("text/html", Page("The hills", "")),
        });
        await using var host = new AppHost();
        var data = host.Get<DataService>();

        // The lambda stores both returned values for the later assertions and returns the job id
        // for RunJobAsync to wait on.
        var (jobId, folder) = (string.Empty, string.Empty);
        await Workspace.RunJobAsync(host, async () =>
        {
            (jobId, folder) = await data.StartCrawlAsync("Local pages", new CrawlSettings { Seeds = [server.Url], MaxDepth = 1, DelaySeconds = 0 });
            return jobId;
        });
        var corpus = Assert.Single((await data.ListCorporaAsync()).Corpora);

        // The name "Local pages" becomes the folder name local-pages.
        Assert.Equal("local-pages", folder);
        // Both pages are kept, and the corpus file holds one line for each.
        Assert.Equal(2, corpus.Report!.Kept);
        Assert.Equal(2, File.ReadAllLines(corpus.CorpusPath).Length);
    }

    [Fact]
    public async Task ACrawlWithInvalidSettingsIsRefusedBeforeAnythingIsWritten()
    {
        await using var host = new AppHost();
        var data = host.Get<DataService>();

        // Both problems appear in one message, so validation reports every error together.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            data.StartCrawlAsync("Nowhere", new CrawlSettings { Seeds = ["ftp://127.0.0.1/"], MaxPages = 0 }));

        Assert.Contains("not an http or https address", refused.Message);
        Assert.Contains("Allow at least one page.", refused.Message);
        // The refusal creates no corpus folder and never starts the engine.
        Assert.False(Directory.Exists(data.CorpusRoot));
        Assert.Equal(EngineStatus.NotStarted, host.Get<EngineService>().Status);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task AssessesWhetherATextIsWorthKeeping(bool prose, bool passed)
    {
        await using var host = new AppHost();
        // The prose case repeats the workspace text twice and cuts it to 600 characters. The other
        // case is slogans, symbols and numbers.
        var text = prose ? string.Concat(Enumerable.Repeat(Workspace.Text, 2))[..600]
                         : "Click here! Subscribe now! ### ### ... ... 123 456 789";

        var report = await host.Get<DataService>().AssessAsync(text);

        Assert.Equal(passed, report!.Passed);
        // A report passes exactly when it lists no reasons.
        Assert.Equal(passed, report.Reasons.Count == 0);
    }

    /// <summary>
    /// Each page carries its title in the head and body, followed by the workspace text.
    /// </summary>
    private static byte[] Page(string title, string links) => Encoding.UTF8.GetBytes(
        $"<html><head><title>{title}</title></head><body><p>{title}. {Workspace.Text}</p>{links}</body></html>");

    /// <summary>Sets the engine's catalogue address (read when the engine process starts) for one test.</summary>
    private sealed class CatalogSetting : IDisposable
    {
        /// <summary>
        /// Setting the variable to null in Dispose removes it, so later hosts fall back to their
        /// usual catalogue.
        /// </summary>
        public CatalogSetting(string url) => Environment.SetEnvironmentVariable("TORBETEC_CATALOG_URL", url);
        public void Dispose() => Environment.SetEnvironmentVariable("TORBETEC_CATALOG_URL", null);
    }

    /// <summary>Serves fixed files on 127.0.0.1; any other path answers 404.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LocalServer(Dictionary<string, (string Type, byte[] Body)> files)
        {
            // Binding a TcpListener to port 0 lets the system pick a free loopback port. The probe
            // is stopped so that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The serving loop runs in the background. Dispose closes the listener, which makes
            // GetContextAsync throw, and the filtered catch then ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                    // Requests are matched on the URL's absolute path, which is the form the
                    // dictionary keys use.
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var file))
                    {
                        context.Response.ContentType = file.Type;
                        await context.Response.OutputStream.WriteAsync(file.Body);
                    }
                    else context.Response.StatusCode = 404;
                    // Closing the response sends it: the file's bytes, or a 404 with an empty
                    // body.
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();
    }
}
