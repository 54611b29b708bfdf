using System.Collections.Generic;
using System.IO;

namespace TORBETEC.Core;

/// <summary>Where every tool is pointed while the app is running.</summary>
/// <remarks>
/// Every variable is set unconditionally, so a value inherited from the person's own shell can
/// never redirect a cache, an installed Python or a tool's binary out of the managed root. What is
/// private is the locations and the environment, not the network: name matching and the resolver
/// probe stay online, as the measured offline failures require.
/// </remarks>
public static class PrivateRuntime
{
    /// <summary>The environment each child process starts from. Ambient PATH entries are still
    /// confined to managed locations by <see cref="PythonEnvironment.ExecutableExists"/>'s ancestry
    /// check; these are the interpreter's own variables, which that check cannot police.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Variables(AppPaths paths)
    {
        // Every location below sits under paths.Cache or paths.Tools, so moving those two roots
        // moves everything.
        var cache = paths.Cache;
        var temp = Path.Combine(cache, "tmp");
        // Created here so TEMP and TMP name an existing folder before any child process starts.
        // CreateDirectory does nothing when the folder already exists, so calling Variables
        // repeatedly is harmless.
        Directory.CreateDirectory(temp);
        // A new dictionary is built on every call, so one caller adding entries never changes
        // another's environment. UV_TOOL_BIN_DIR and UV_PYTHON_BIN_DIR share one bin folder, so
        // tool shims and interpreter links land side by side.
        return new Dictionary<string, string>
        {
            // uv: downloads, managed interpreters and installed tools all stay under the managed
            // root. The managed root is NOT also UV_PROJECT_ENVIRONMENT: every bootstrap runs with
            // that folder as its working directory, and inside a project uv would refuse to resolve
            // the PEP 723 script into a detached .venv.
            ["UV_CACHE_DIR"] = Path.Combine(cache, "uv"),
            ["UV_PYTHON_NO_REGISTRY"] = "1",
            ["UV_PYTHON_INSTALL_DIR"] = Path.Combine(paths.Tools, "python"),
            // Ignore any interpreter already on the machine. uv prefers an
            // installed interpreter by default, so without this a machine that already has Python
            // would quietly hand the work to the HOST's interpreter instead of this app's managed
            // one. `UV_NO_CONFIG` keeps a person's own config file from overriding that choice.
            ["UV_PYTHON_PREFERENCE"] = "only-managed",
            ["UV_NO_CONFIG"] = "1",
            ["UV_TOOL_DIR"] = Path.Combine(paths.Tools, "uv-tools"),
            ["UV_TOOL_BIN_DIR"] = Path.Combine(paths.Tools, "bin"),
            ["UV_PYTHON_BIN_DIR"] = Path.Combine(paths.Tools, "bin"),
            // pip and Hugging Face (name matching is a public, online lookup by design; the
            // downloaded index and files are cached here and nowhere else).
            ["PIP_CACHE_DIR"] = Path.Combine(cache, "pip"),
            ["HF_HOME"] = Path.Combine(cache, "huggingface"),
            ["HF_HUB_CACHE"] = Path.Combine(cache, "huggingface", "hub"),
            ["HF_DATASETS_CACHE"] = Path.Combine(cache, "huggingface", "datasets"),
            // Torch and its compilers.
            ["TORCH_HOME"] = Path.Combine(cache, "torch"),
            ["TORCH_EXTENSIONS_DIR"] = Path.Combine(cache, "torch-extensions"),
            ["TORCHINDUCTOR_CACHE_DIR"] = Path.Combine(cache, "torchinductor"),
            ["TRITON_CACHE_DIR"] = Path.Combine(cache, "triton"),
            ["CUDA_CACHE_PATH"] = Path.Combine(cache, "cuda"),
            // Generic caches, temp, and the user site (an interpreter must never see the person's).
            ["XDG_CACHE_HOME"] = cache,
            ["TEMP"] = temp,
            ["TMP"] = temp,
            ["PYTHONNOUSERSITE"] = "1"
        };
    }
}
