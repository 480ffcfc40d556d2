/*
 * Orders the trial onboarding steps by their Order value once, at construction. It sends the user
 * to the page of the first step that is not complete, or to the AD connection page when every step
 * is complete or there are no steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Application.Onboarding;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Edition.Trial;

public sealed class TrialOnboardingPipeline : IOnboardingPipeline
{
    public TrialOnboardingPipeline(IEnumerable<IOnboardingStep> steps)
    {
        Steps = steps.OrderBy(s => s.Order).ToList();
    }

    public IReadOnlyList<IOnboardingStep> Steps { get; }

    public string GetNextPageUrl(HttpContext context)
    {
        var next = Steps.FirstOrDefault(s => !s.IsComplete(context));
        return next?.PageVirtualPath ?? PluginContentPaths.AdConnectionPage;
    }
}
