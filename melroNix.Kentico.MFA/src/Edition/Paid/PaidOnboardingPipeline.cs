/*
 * Orders the onboarding steps once by their Order value and sends the user to the page of the
 * first step not yet complete.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using melroNix.Kentico.MFA.Application.Onboarding;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Edition.Paid {
    public sealed class PaidOnboardingPipeline : IOnboardingPipeline {
        public PaidOnboardingPipeline(IEnumerable<IOnboardingStep> steps) {
            Steps = steps.OrderBy(s => s.Order).ToList();
        }

        public IReadOnlyList<IOnboardingStep> Steps {
            get;
        }

        /// <summary>
        /// Steps are checked in order on each call; with no steps, or all of them complete, the
        /// plugin home page is returned.
        /// </summary>
        public string GetNextPageUrl(HttpContext context) {
            IOnboardingStep step = Steps.FirstOrDefault(s => !s.IsComplete(context));
            return step?.PageVirtualPath ?? PluginContentPaths.PluginHomePage;
        }
    }
}
