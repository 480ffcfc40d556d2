/*
 * Sorts the onboarding steps once by Order and sends each request to the page of the first
 * incomplete step, or to the plugin home page when every step is complete or none exist.
 */
using System.Collections.Generic;
using System.Linq;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Edition.Trial
{
    public sealed class TrialOnboardingPipeline : IOnboardingPipeline
    {
        public TrialOnboardingPipeline(IEnumerable<IOnboardingStep> steps)
        {
            Steps = steps.OrderBy(s => s.Order).ToList();
        }

        public IReadOnlyList<IOnboardingStep> Steps { get; }

        public string GetNextPageUrl(System.Web.HttpContext context)
        {
            // Stops at the first step whose IsComplete returns false, so later steps are not
            // checked.
            var next = Steps.FirstOrDefault(s => !s.IsComplete(context));
            return next?.PageVirtualPath
                ?? PluginContentPaths.PluginHomePage;
        }
    }
}
