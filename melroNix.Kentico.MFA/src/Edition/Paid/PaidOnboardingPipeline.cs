using System.Collections.Generic;
using System.Linq;
using System.Web;
using melroNix.Kentico.MFA.Application.Onboarding;

namespace melroNix.Kentico.MFA.Edition.Paid {
    public sealed class PaidOnboardingPipeline : IOnboardingPipeline {
        public PaidOnboardingPipeline(IEnumerable<IOnboardingStep> steps) {
            // Sorted once here; OrderBy is stable, so steps with equal Order keep their
            // registration order.
            Steps = steps.OrderBy((IOnboardingStep s) => s.Order).ToList();
        }

        public IReadOnlyList<IOnboardingStep> Steps {
            get;
        }

        public string GetNextPageUrl(HttpContext context) {
            // The first incomplete step wins; with no steps, or all of them complete, the
            // authenticator app page is returned.
            IOnboardingStep first = Steps.FirstOrDefault((IOnboardingStep s) => !s.IsComplete(context));
            return first?.PageVirtualPath ?? "~/melroNixKenticoMFAContent/Pages/moAuthenticatorApp.aspx";
        }
    }
}
