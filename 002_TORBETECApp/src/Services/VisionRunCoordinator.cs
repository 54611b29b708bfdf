using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TORBETEC.App.Services;

/// <summary>One model with its sampling parameters, the way the view holds them.</summary>
public sealed record VisionRunRequest(TORBETEC.Core.Models.VisionCatalogModel Model, string CheckpointPath,
	string Label, VisionDevice Device, string Prompt, int Seed, int Steps, double Guidance, int Size,
	string? Comparison = null);

/// <summary>A planned run with the result of its dry run.</summary>
public sealed record VisionPlannedRun(VisionRunRequest Request, JsonElement Plan)
{
	/// <summary>The plan hash reported by the dry run.</summary>
	public string PlanSha
		=> Plan.GetProperty("plan_sha256").GetString() ?? "";
}

/// <summary>Plans and records up to two Vision runs.</summary>
public sealed class VisionRunCoordinator
{
	/// <summary>The image size of a model trained in the program.</summary>
	public const int OwnModelSize = 32;

	VisionService vision;

	public VisionRunCoordinator(VisionService vision)
		=> this.vision = vision;

	/// <summary>Plan every run, let the caller confirm once, then record in order.</summary>
	/// <param name="requests">One or two models with their options.</param>
	/// <param name="confirm">Gets the planned runs before any work starts.</param>
	/// <param name="step">Reports the step of the run at the given index.</param>
	/// <returns>The recording paths in order, or <c>null</c> if the plan was not confirmed.</returns>
	public async Task<IReadOnlyList<string>?> RunAsync(IReadOnlyList<VisionRunRequest> requests,
		Func<IReadOnlyList<VisionPlannedRun>, Task<bool>> confirm,
		Action<int, int, int>? step, CancellationToken ct)
	{
		// Zero requests or more than two are rejected before any planning.
		if (requests.Count is < 1 or > 2)
			throw new ArgumentException("One or two runs are recorded at a time.", nameof(requests));
		var planned = new List<VisionPlannedRun>();
		// Every request is validated and planned before the caller is asked, so a bad second
		// request fails before the first one is recorded.
		foreach (var request in requests)
		{
			Validate(request);
			var path = vision.NewRecordingPath();
			// A request without a catalog model is a model trained in the program: it is planned
			// from its checkpoint, with no device, steps, guidance or size.
			JsonElement plan = request.Model is { } stored
				? await vision.PlanGenerationAsync(stored, request.Device.Id, request.Prompt,
					request.Seed, request.Steps, request.Size, request.Size, 4, request.Guidance, path, ct)
				: await vision.PlanOwnGenerationAsync(request.CheckpointPath!, request.Prompt,
					request.Seed, path, ct);
			planned.Add(new VisionPlannedRun(request, plan));
		}
		// The caller confirms once for all runs, before the first one starts.
		if (!await confirm(planned)) return null;
		var recordings = new List<string>();
		// Runs are recorded one after another, in request order, so the returned paths line up
		// with the requests; a failure in one run stops the rest.
		for (var index = 0; index < planned.Count; index++)
		{
			var current = planned[index];
			var runIndex = index;
			// The loop variable is copied so each Progress callback keeps its own run index for
			// tagging its steps.
			var report = new Progress<string>(line => Report(line, runIndex, step));
			// Only catalog runs report progress; runs of a model trained in the program never call
			// the step callback.
			recordings.Add(current.Request.Model is not null
				? await vision.GenerateAsync(current.Plan, report, ct)
				: await vision.GenerateOwnAsync(current.Plan, ct));
		}
		return recordings;
	}

	/// <summary>Check the request's fields, so a typo fails before any work starts.</summary>
	void Validate(VisionRunRequest request)
	{
		if (string.IsNullOrWhiteSpace(request.Prompt) || request.Prompt.Length > 1000)
			throw new ArgumentException("Enter an image description.");
		if (request.Seed < 0) throw new ArgumentException("The seed must not be negative.");
		if (request.Model is { } stored)
		{
			if (!vision.IsReady(stored)) throw new InvalidOperationException("Download this Vision model first.");
			if (request.Device is null) throw new ArgumentException("Choose where the run happens.");
			if (request.Steps is < 1 or > 100) throw new ArgumentException("Denoising steps must be 1 to 100.");
			if (!double.IsFinite(request.Guidance) || request.Guidance is < 0 or > 20)
				throw new ArgumentException("Prompt guidance must be 0 to 20.");
			// For example, with a native size of 512, the accepted sizes are 64, 72, and so on up
			// to 512.
			if (request.Size % 8 != 0 || request.Size < 64 || request.Size > stored.NativeSize)
				throw new ArgumentException("The image size must be a multiple of 8 up to the model's native size.");
		}
		else if (string.IsNullOrEmpty(request.CheckpointPath))
		{
			throw new ArgumentException("Choose a model.");
		}
	}

	/// <summary>Pass a progress line to the step callback, tagged with its run index.</summary>
	static void Report(string line, int index, Action<int, int, int>? step)
	{
		// Only lines that begin with a progress object are parsed; every other output line is
		// ignored.
		if (step is null
			|| !line.StartsWith("{\"progress\"", StringComparison.Ordinal)) return;
		// A malformed or incomplete progress line is dropped rather than failing the run.
		try
		{
			using var document = JsonDocument.Parse(line);
			var progress = document.RootElement.GetProperty("progress");
			step(progress.GetProperty("step").GetInt32(), progress.GetProperty("steps").GetInt32(), index);
		}
		catch (Exception exception) when (exception is JsonException
			or KeyNotFoundException or InvalidOperationException)
		{
		}
	}
}
