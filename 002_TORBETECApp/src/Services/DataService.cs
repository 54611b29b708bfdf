using System.Text;
using System.Text.Json.Serialization;

using TORBETEC.Core;
using TORBETEC.Core.Data;

namespace TORBETEC.App.Services;

/// <summary>Wraps the engine's tokenizer, dataset and corpus capabilities with small tidy methods, deriving a tidy
/// folder name for everything created so the user never has to pick a directory.</summary>
public sealed class DataService
{
    private AppPaths _paths;
    private EngineService _engine;


    public DataService(AppPaths paths, EngineService engine) { _paths = paths; _engine = engine; }


    /// <summary>A short folder-safe identifier from a name, falling back to a timestamp when a name has nothing
    /// usable in it.</summary>
    public static string MakeId(string name)
    {
        // Null is treated as empty, and lower-casing first makes ids that differ only in case come
        // out the same.
        string basis = (name ?? string.Empty).Trim().ToLowerInvariant();
        StringBuilder sb = new(basis.Length);
        foreach (char c in basis) sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        string id = sb.ToString().Trim('-');
        while (id.Contains("--", StringComparison.Ordinal)) id = id.Replace("--", "-", StringComparison.Ordinal);
        // Trimming again after the cut stops a dash left at position 48 from ending the id.
        if (id.Length > 48) id = id[..48].Trim('-');
        // A name made only of punctuation, spaces or nothing at all leaves an empty id, so a
        // second-resolution UTC timestamp stands in for it.
        return string.IsNullOrEmpty(id) ? $"item-{DateTime.UtcNow:yyyyMMdd-HHmmss}" : id;
    }


    /// <summary>
    /// Appends -2, -3 and so on until no folder of that name exists under root: with "wiki" and
    /// "wiki-2" already present, this returns "wiki-3". Only folders already on disk are checked,
    /// so two calls made before either folder exists can return the same id.
    /// </summary>
    public string UniqueId(string root, string preferred)
    {
        string candidate = preferred;
        int n = 2;
        while (Directory.Exists(Path.Combine(root, candidate))) candidate = $"{preferred}-{n++}";
        return candidate;
    }


    // ---- Tokenisers ----
    public async Task<TokenizerListing> ListTokenizersAsync(CancellationToken cancellationToken = default)
        => await _engine.CallAsync<TokenizerListing>("tokenizer.list", new { root = _paths.Tokenizers }, cancellationToken: cancellationToken).ConfigureAwait(false)
           ?? new TokenizerListing();


    public async Task<TokenizerInfo?> InspectTokenizerAsync(string directory, CancellationToken cancellationToken = default)
    {
        TokenizerInspection? inspected = await _engine.CallAsync<TokenizerInspection>("tokenizer.info", new { directory }, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // The inspected tokenizer takes the directory the engine reports, replacing any directory
        // value it carried.
        return inspected is null ? null : inspected.Tokenizer with { Directory = inspected.Directory };
    }


    /// <summary>Begins training a tokeniser and returns at once with the job's id and the folder it will land in.</summary>
    public async Task<(string JobId, string Folder)> StartTokenizerTrainingAsync(string name, TokenizerKind kind, int vocabSize, IReadOnlyList<string> files,
        CancellationToken cancellationToken = default)
    {
        // The root is created before UniqueId looks inside it for clashes.
        Directory.CreateDirectory(_paths.Tokenizers);
        // The folder name is fixed here, before the job starts, so the caller can show where the
        // result will land while training is still running.
        string folder = UniqueId(_paths.Tokenizers, MakeId(name));
        string output = _paths.TokenizerFolder(folder);
        string jobId = await _engine.StartJobAsync("tokenizer.train", new
        {
            folder,
            name,
            kind = kind.ToString().ToLowerInvariant(),
            vocab_size = vocabSize,
            files,
            output,
        }, cancellationToken).ConfigureAwait(false);
        // Only the folder name is returned, not the full output path, so callers rebuild the path
        // from AppPaths.
        return (jobId, folder);
    }


    /// <summary>Fetches GPT-2's published BPE instead of training one.</summary>
    public Task<(string JobId, string Folder)> DownloadGpt2TokenizerAsync(CancellationToken cancellationToken = default)
        => StartTokenizerTrainingAsync("GPT-2 tokenizer", TokenizerKind.Gpt2, 0, Array.Empty<string>(), cancellationToken);


    /// <summary>Writes a text through a tokeniser, for checking it by eye: what the model actually sees, and a
    /// round-trip that should give the text back exactly as it went in.</summary>
    public Task<EncodedSample?> EncodeAsync(string tokenizerDirectory, string text, int limit = 512, CancellationToken cancellationToken = default)
        => _engine.CallAsync<EncodedSample>("tokenizer.encode", new { directory = tokenizerDirectory, text, limit }, cancellationToken: cancellationToken);


    // ---- Datasets ----
    public async Task<DatasetListing> ListDatasetsAsync(CancellationToken cancellationToken = default)
        => await _engine.CallAsync<DatasetListing>("dataset.list", new { root = _paths.Datasets }, cancellationToken: cancellationToken).ConfigureAwait(false)
           ?? new DatasetListing();


    public Task<DatasetInspection?> InspectDatasetAsync(string directory, CancellationToken cancellationToken = default)
        => _engine.CallAsync<DatasetInspection>("dataset.info", new { directory }, cancellationToken: cancellationToken);


    /// <summary>Tokenises chosen files into a dataset, returning the at-once job id and the folder it lands in.</summary>
    public async Task<(string JobId, string Folder)> StartTokenizeAsync(string name, string tokenizerDirectory, IReadOnlyList<string> files,
        double validationFraction, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_paths.Datasets);
        // The name is made unique against the datasets root, the same folder the output path is
        // built in.
        string folder = UniqueId(_paths.Datasets, MakeId(name));
        string output = _paths.DatasetFolder(folder);
        string jobId = await _engine.StartJobAsync("dataset.tokenize", new
        {
            folder,
            name,
            tokenizer = tokenizerDirectory,
            files,
            output,
            validation_fraction = validationFraction,
        }, cancellationToken).ConfigureAwait(false);
        return (jobId, folder);
    }


    public Task<DatasetSampleResult?> SampleDatasetAsync(string datasetDirectory, string tokenizerDirectory, int length = 400, long offset = 0,
        CancellationToken cancellationToken = default)
        => _engine.CallAsync<DatasetSampleResult>("dataset.sample", new { directory = datasetDirectory, tokenizer = tokenizerDirectory, length, offset }, cancellationToken: cancellationToken);


    // ---- Dataset catalog ----
    /// <summary>The folder catalogue downloads go into: a discoverable place next to the project's own datasets.</summary>
    public string DownloadFolder => Path.Combine(_paths.Datasets, "downloads");


    public async Task<CatalogListing> ListCatalogAsync(CancellationToken cancellationToken = default)
    {
        // The download folder is created before listing so the engine is given a directory that
        // exists even before the first download.
        Directory.CreateDirectory(DownloadFolder);
        return await _engine.CallAsync<CatalogListing>("catalog.list", new { directory = DownloadFolder }, cancellationToken: cancellationToken).ConfigureAwait(false)
               ?? new CatalogListing();
    }


    /// <summary>Starts a download: returns at once with an id to follow rather than holding a connection over a
    /// slow transfer.</summary>
    public async Task<string> StartDownloadAsync(CatalogEntry entry, CancellationToken cancellationToken = default, string? ownerTag = null)
    {
        Directory.CreateDirectory(DownloadFolder);
        return await _engine.StartJobAsync("catalog.download", new { id = entry.DatasetId, directory = DownloadFolder }, cancellationToken, ownerTag).ConfigureAwait(false);
    }


    /// <summary>Removes a downloaded dataset. The answer says whether anything is left behind.</summary>
    public Task<CatalogDeletion?> DeleteDownloadAsync(CatalogEntry entry, CancellationToken cancellationToken = default)
        => _engine.CallAsync<CatalogDeletion>("catalog.delete", new { id = entry.DatasetId, directory = DownloadFolder }, cancellationToken: cancellationToken);


    // ---- Crawling ----
    public string CorpusRoot => Path.Combine(_paths.Datasets, "crawled");


    public async Task<CorpusListing> ListCorporaAsync(CancellationToken cancellationToken = default)
        => await _engine.CallAsync<CorpusListing>("corpus.list", new { root = CorpusRoot }, cancellationToken: cancellationToken).ConfigureAwait(false)
           ?? new CorpusListing();


    /// <summary>Scores one text for quality, answering at once.</summary>
    public Task<QualityReport?> AssessAsync(string text, bool isHtml = false, CancellationToken cancellationToken = default)
        => _engine.CallAsync<QualityReport>("corpus.assess", new { text, html = isHtml }, cancellationToken: cancellationToken);


    /// <summary>Starts a crawl and returns at once with its id - a crawl can run for as long as it is told to,
    /// and an answer has to come back while it is still going to be stoppable.</summary>
    public async Task<(string JobId, string Folder)> StartCrawlAsync(string name, CrawlSettings settings, CancellationToken cancellationToken = default)
    {
        // Settings are checked before any folder is made, so invalid settings leave nothing on
        // disk; all problems are joined into one message.
        IReadOnlyList<string> problems = settings.Validate();
        if (problems.Count > 0) throw new InvalidOperationException(string.Join(" ", problems));
        // The crawl root is created before UniqueId checks it for existing names.
        Directory.CreateDirectory(CorpusRoot);
        string folder = UniqueId(CorpusRoot, MakeId(name));
        // Unlike tokenizers and datasets, the corpus path is built directly under CorpusRoot
        // rather than through AppPaths.
        string output = Path.Combine(CorpusRoot, folder);
        string jobId = await _engine.StartJobAsync("corpus.crawl", new
        {
            output,
            seeds = settings.Seeds,
            max_depth = settings.MaxDepth,
            max_pages = settings.MaxPages,
            max_bytes = settings.MaxBytes,
            same_host_only = settings.SameHostOnly,
            extra_hosts = settings.ExtraHosts,
            delay_seconds = settings.DelaySeconds,
        }, cancellationToken).ConfigureAwait(false);
        return (jobId, folder);
    }


    /// <summary>Removes a crawled corpus; the engine's answer reports the outcome.</summary>
    public Task<CorpusDeletion?> DeleteCorpusAsync(CorpusEntry corpus, CancellationToken cancellationToken = default)
        => _engine.CallAsync<CorpusDeletion>("corpus.delete", new { directory = corpus.Directory }, cancellationToken: cancellationToken);


    // ---- Previews read from sources (no save) ----
    public Task<SourcePreview?> PreviewAsync(IReadOnlyList<string> files, int characters = 2000, CancellationToken cancellationToken = default)
        => _engine.CallAsync<SourcePreview>("source.preview", new { files, characters }, cancellationToken: cancellationToken);
}
