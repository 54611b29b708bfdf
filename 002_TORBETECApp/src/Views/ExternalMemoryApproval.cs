using TORBETEC.Core.Models;

namespace TORBETEC.App.Views;

/// <summary>The reader's consent to a memory plan: its exact figures, the device
/// it was priced on, and whether an unmeasured part was acknowledged.</summary>
internal sealed record ExternalMemoryApproval(
    InferenceMemoryPlan Plan, string DeviceName, bool AcknowledgeUnknown);
