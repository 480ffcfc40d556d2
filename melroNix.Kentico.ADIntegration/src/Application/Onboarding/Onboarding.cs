using System.Collections.Generic;
using System.Web;

namespace melroNix.Kentico.ADIntegration.Application.Onboarding
{
    /// <summary>
    /// One onboarding page; steps run in ascending Order.
    /// </summary>
    public interface IOnboardingStep
    {
        int Order { get; }
        string PageVirtualPath { get; }
        bool IsComplete(HttpContext context);
    }

    public interface IOnboardingPipeline
    {
        IReadOnlyList<IOnboardingStep> Steps { get; }

        /// <summary>
        /// The page of the first incomplete step, or the AD connection page once all are complete.
        /// </summary>
        string GetNextPageUrl(HttpContext context);
    }
}
