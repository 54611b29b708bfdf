/*
 * Holds the fixed values for messages to and from the engine: an integer protocol version, three
 * message type tags, and one string per callable method. It has no logic, state or required call
 * order; other code reads these constants, so a value changed here changes what is sent or
 * matched. Because they are C# constants, their values are copied into each assembly that uses
 * them at compile time.
 */
namespace TORBETEC.Engine.Client.Protocol;

/// <summary>
/// Message-level constants, kept apart from the method names in EngineMethods.
/// </summary>
public static class EngineProtocol
{
    /// <summary>
    /// Because this is a const, an assembly built against one value keeps that value until it is
    /// rebuilt, so both sides of the protocol must be rebuilt together when it changes.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// The three type tags are distinct lowercase words, so any code that matches them as exact
    /// strings can tell a request, a response and an event apart.
    /// </summary>
    public const string TypeRequest = "request";
    public const string TypeResponse = "response";
    public const string TypeEvent = "event";
}

/// <summary>
/// Method names mostly follow an area.action form, such as "dataset.tokenize", with underscores
/// joining words within the action. The area is the part before the dot.
/// </summary>
public static class EngineMethods
{
    // External GPU residence
    public const string ExternalDevices = "external.devices";
    /// <summary>
    /// The external group uses the "external." prefix. ModelResident is listed with it but its
    /// value starts with "model.", so a check on the prefix alone would not catch it.
    /// </summary>
    public const string ExternalStatus = "external.status";
    public const string ExternalTelemetry = "external.telemetry";
    public const string ModelResident = "model.resident";
    public const string ExternalLoad = "external.load";
    public const string ExternalGenerate = "external.generate";
    public const string ExternalChat = "external.chat";
    public const string ExternalUnload = "external.unload";
    /// <summary>
    /// The brain_* actions share the "external.brain_" prefix and differ only in the suffix after
    /// it.
    /// </summary>
    public const string ExternalBrainPlan = "external.brain_plan";
    public const string ExternalBrainRecord = "external.brain_record";
    public const string ExternalBrainView = "external.brain_view";
    public const string ExternalBrainKv = "external.brain_kv";
    public const string ExternalBrainHeads = "external.brain_heads";
    public const string ExternalBrainFinder = "external.brain_finder";
    public const string ExternalBrainExamples = "external.brain_examples";
    public const string ExternalBrainExample = "external.brain_example";
    public const string ExternalBrainIntervention = "external.brain_intervention";
    public const string ExternalBrainWhatIf = "external.brain_what_if";
    public const string ExternalExplorerCapture = "external.explorer_capture";
    public const string ExternalExplorerDetail = "external.explorer_detail";
    public const string ExternalExplorerSample = "external.explorer_sample";
    public const string ExternalCatalogList = "external.catalog_list";
    public const string ExternalCatalogDownload = "external.catalog_download";
    // Vision-brain catalogue
    public const string VisionCatalogList = "vision.catalog_list";
    /// <summary>
    /// These three values use the "vision." prefix, separate from the "external.catalog_*" and
    /// "catalog.*" names that appear nearby.
    /// </summary>
    public const string VisionCatalogDownload = "vision.catalog_download";
    public const string VisionCatalogAdopt = "vision.catalog_adopt";

    /// <summary>
    /// Ping has a single word with no area prefix, and Shutdown has the same form.
    /// </summary>
    public const string Ping = "ping";
    public const string EnvInfo = "env.info";
    public const string EnvTorch = "env.torch";
    /// <summary>
    /// RunCapturePlan has the "run." prefix but is listed among the env entries rather than beside
    /// RunPretrain and RunPlan.
    /// </summary>
    public const string RunCapturePlan = "run.capture_plan";
    public const string EnvSmoke = "env.smoke";
    public const string TokenizerTrain = "tokenizer.train";
    public const string TokenizerList = "tokenizer.list";
    public const string TokenizerInfo = "tokenizer.info";
    public const string TokenizerEncode = "tokenizer.encode";
    public const string TokenizerDelete = "tokenizer.delete";
    public const string DatasetTokenize = "dataset.tokenize";
    public const string DatasetList = "dataset.list";
    public const string DatasetInfo = "dataset.info";
    public const string DatasetSample = "dataset.sample";
    public const string DatasetDelete = "dataset.delete";
    public const string SourcePreview = "source.preview";
    public const string RunPretrain = "run.pretrain";
    public const string RunPlan = "run.plan";
    public const string CheckpointList = "checkpoint.list";
    public const string CheckpointInfo = "checkpoint.info";
    public const string CheckpointDelete = "checkpoint.delete";
    public const string SampleGenerate = "sample.generate";
    public const string SampleNext = "sample.next";
    public const string SampleScore = "sample.score";
    public const string SampleModel = "sample.model";
    public const string SampleUnload = "sample.unload";
    public const string TraceCapture = "trace.capture";
    public const string TraceToken = "trace.token";
    public const string TraceLayer = "trace.layer";
    public const string TraceAttention = "trace.attention";
    public const string TraceSample = "trace.sample";
    public const string TraceRelease = "trace.release";
    public const string TraceExplorer = "trace.explorer";
    public const string TraceLearning = "trace.learning";
    public const string TraceBrain = "trace.brain";
    public const string TraceGeneration = "trace.generation";
    public const string TraceGenerationDetail = "trace.generation_detail";
    public const string TraceGenerationPlan = "trace.generation_plan";
    public const string CatalogList = "catalog.list";
    public const string CatalogDownload = "catalog.download";
    public const string CatalogDelete = "catalog.delete";
    public const string CorpusCrawl = "corpus.crawl";
    public const string CorpusAssess = "corpus.assess";
    public const string CorpusList = "corpus.list";
    public const string CorpusDelete = "corpus.delete";
    /// <summary>
    /// Each of the sft and dpo groups follows the pattern prepare, info, preview, with the matching
    /// run.* name after it.
    /// </summary>
    public const string SftPrepare = "sft.prepare";
    public const string SftInfo = "sft.info";
    public const string SftPreview = "sft.preview";
    public const string RunSft = "run.sft";
    public const string DpoPrepare = "dpo.prepare";
    public const string DpoInfo = "dpo.info";
    public const string DpoPreview = "dpo.preview";
    public const string RunDpo = "run.dpo";
    /// <summary>
    /// RunOrpo has no orpo.* prepare, info or preview names of its own in this list.
    /// </summary>
    public const string RunOrpo = "run.orpo";
    public const string ChatTurn = "chat.turn";
    public const string ChatPrompt = "chat.prompt";
    public const string ModelExport = "model.export";
    public const string ModelImport = "model.import";
    public const string ModelInspect = "model.inspect";
    public const string ModelImported = "model.imported";
    public const string JobDemo = "job.demo";
    /// <summary>
    /// JobCancel and JobDemo share the "job." prefix.
    /// </summary>
    public const string JobCancel = "job.cancel";
    /// <summary>
    /// The value is the bare word "shutdown", as with Ping.
    /// </summary>
    public const string Shutdown = "shutdown";
}
