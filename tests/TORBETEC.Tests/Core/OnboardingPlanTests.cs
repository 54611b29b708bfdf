/*
 * Checks that OnboardingPlan.For numbers pages from the current state and links each to a next
 * page, and that Frame returns null for a page outside the plan.
 */
using TORBETEC.Core;

namespace TORBETEC.Tests.Core;

public class OnboardingPlanTests
{
    [Fact]
    public void FrameOfAPageFollowsWhatExistsOnDisk()
    {
        var plan = OnboardingPlan.For(new OnboardingState(
            HasRead: true, EnvironmentReady: true, HasSourceText: false,
            Datasets: 0, Tokenizers: 0, HasModel: false, HasAnsweringModel: false));

        var frame = plan.Frame("tokenizer");

        Assert.NotNull(frame);
        // In this state, tokenizer is page 4 and its Next is the "source" page. The chat page has
        // no frame.
        Assert.Equal(4, frame!.Number);
        Assert.Equal("source", frame.Next!.Id);
        Assert.Null(plan.Frame("chat"));
    }
}
