using System.Web;
using CMS.Helpers;
using CMS.Membership;
using CMS.SiteProvider;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.Ports;
using melroNix.Kentico.MFA.DependencyInjection;

namespace melroNix.Kentico.MFA.Infrastructure.Kentico
{
    /// <summary>
    /// Kentico's authentication event, raised once the password matched and before the user is
    /// signed in: lets the sign-in go on, starts the two-factor step or ends it in the licence
    /// error, as KenticoLoginEvaluator decides.
    /// </summary>
    public static class KenticoLoginHook
    {
        /// <summary>
        /// The event is static, so this is called once per application (PluginBootstrap).
        /// </summary>
        public static void Register()
        {
            SecurityEvents.Authenticate.Execute += OnAuthenticate;
        }

        private static void OnAuthenticate(object sender, AuthenticationEventArgs e)
        {
            var context = HttpContext.Current;
            var user = e.User;
            var evaluator = PluginServiceScope.Resolve<IKenticoLoginEvaluator>();
            var loginFlow = PluginServiceScope.Resolve<IKenticoLoginFlowService>();
            if (context == null || user == null || evaluator == null || loginFlow == null)
            {
                return;
            }

            var evaluation = evaluator.Evaluate(new KenticoLoginContext
            {
                UserId = user.UserID,
                UserName = user.UserName,
                Email = user.Email,
                Phone = user.UserPhone,
                SiteName = SiteContext.CurrentSiteName,
                IsAdmin = user.CheckPrivilegeLevel(UserPrivilegeLevelEnum.Admin),
                ReturnUrl = QueryHelper.GetString("ReturnUrl", null)
            }, context);

            switch (evaluation.Action)
            {
                case KenticoLoginAction.BeginMfaFlow:
                    loginFlow.ExecuteBeginMfaFlow(context, evaluation);
                    break;
                case KenticoLoginAction.LicenseFailure:
                    loginFlow.ExecuteLicenseFailure(context);
                    break;
            }
        }
    }
}
