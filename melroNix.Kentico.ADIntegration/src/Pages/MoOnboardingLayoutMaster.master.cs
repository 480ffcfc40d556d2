/*
 * Master layout for the onboarding pages. At init it resolves the plugin UI context and registers
 * the notification flush with the page. At load it fills the header literals and sets the title to
 * the plugin name plus " Setup", so "X" becomes "X Setup".
 */
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Web;
using System;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public class MoOnboardingLayoutMaster : System.Web.UI.MasterPage
    {
        protected HtmlTitle pageTitle;
        protected Literal litPluginName;
        protected Literal litPluginVersion;
        protected Literal litEditionLabel;
        protected ContentPlaceHolder head;
        protected ContentPlaceHolder MainContent;

        protected PluginUiContext Ui { get; private set; }

        protected void Page_Init(object sender, EventArgs e)
        {
            Ui = PluginServiceScope.Resolve<PluginUiContext>();
            UiNotificationHelper.FlushOnPreRenderComplete(Page);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Without a context the literals and title keep their markup values.
            if (Ui == null)
                return;

            litPluginName.Text = Ui.PluginName;
            litPluginVersion.Text = Ui.PluginVersion;
            litEditionLabel.Text = Ui.EditionLabel;
            pageTitle.Text = Ui.PluginName + " Setup";
        }
    }
}
