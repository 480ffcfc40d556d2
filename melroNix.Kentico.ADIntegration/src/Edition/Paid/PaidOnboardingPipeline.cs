/*
 * Picks the next onboarding page by checking steps in ascending Order and returning the page of
 * the first incomplete one. When every step is complete, no steps are registered, or that step has
 * no path, it returns the AD connection page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Edition.Paid
{
    public sealed class PaidOnboardingPipeline : IOnboardingPipeline
    {
        public PaidOnboardingPipeline(IEnumerable<IOnboardingStep> steps)
        {
            Steps = steps.OrderBy(s => s.Order).ToList();
        }

        public IReadOnlyList<IOnboardingStep> Steps { get; }

        public string GetNextPageUrl(HttpContext context)
        {
            var step = Steps.FirstOrDefault(s => !s.IsComplete(context));
            return step?.PageVirtualPath ?? PluginContentPaths.AdConnectionPage;
        }
    }
}
