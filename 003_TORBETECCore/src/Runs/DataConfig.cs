using System.Text.Json.Serialization;
using TORBETEC.Core.Validation;

namespace TORBETEC.Core.Runs;

public sealed record DataConfig
{
    /// <summary>
    /// Which dataset to train on.
    ///
    /// Empty until one is chosen on the data step; validation refuses an
    /// empty value.
    /// </summary>
    public string DatasetId { get; init; } = string.Empty;

    /// <summary>
    /// Which tokenization's ids this model is to be trained on.
    ///
    /// Deliberately not derived from <c>DatasetId</c>: two datasets can be
    /// tokenized two ways, and the same ids mean different things under each.
    /// </summary>
    public string TokenizerId { get; init; } = string.Empty;

    /// <summary>
    /// The final slice of the token stream held out for validation.
    /// </summary>
    public double ValidationFraction { get; init; } = 0.005;

    public ValidationResult Validate()
    {
        var result = new ValidationResult();

        // IsNullOrWhiteSpace refuses a blank or space-only id as well as the empty default.
        result.AddIf(string.IsNullOrWhiteSpace(DatasetId),
                     "dataset_id", "Pick a dataset to train on.");

        result.AddIf(string.IsNullOrWhiteSpace(TokenizerId),
                     "tokenizer_id", "Pick a tokenizer.");

        // Both ends are open: zero leaves nothing to evaluate, and from one half up the held-out
        // slice would match or outgrow the training share.
        result.AddIf(ValidationFraction is <= 0 or >= 0.5,
                     "validation_fraction", "Validation fraction must be in (0, 0.5).");

        return result;
    }
}
