/*
 * Master page for the admin pages: it resolves the shared UI context during Init, registers the
 * notification flush on the content page, and on Load sets the title and binds the header from
 * that context.
 */
using System;
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Pages.Controls;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    /// <summary>
    /// Code-behind for MoAdminLayout.master
    /// </summary>
    public partial class MoAdminLayoutMaster : System.Web.UI.MasterPage
    {
        protected MoAdminHeader headerControl;
        protected MoAdSidebar adSidebar;
        protected MoContactUsForm contactControl;
        protected System.Web.UI.HtmlControls.HtmlAnchor lnkTroubleshoot;
        protected System.Web.UI.HtmlControls.HtmlTitle pageTitle;
        protected System.Web.UI.WebControls.ContentPlaceHolder head;
        protected System.Web.UI.WebControls.ContentPlaceHolder MainContent;

        /// <summary>
        /// Resolved from DI during Init so child content pages still receive a context.
        /// </summary>
        protected PluginUiContext Ui { get; private set; }

        protected void Page_Init(object sender, EventArgs e)
        {
            // The flush is registered on the content page, so pages using this layout show their
            // notifications without registering it themselves.
            Ui = PluginServiceScope.Resolve<PluginUiContext>();
            UiNotificationHelper.FlushOnPreRenderComplete(Page);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // When the context cannot be resolved, the title and header keep whatever the markup
            // defines.
            if (Ui == null) return;

            pageTitle.Text = Ui.PluginName;
            headerControl.Bind(Ui);
        }
    }
}
