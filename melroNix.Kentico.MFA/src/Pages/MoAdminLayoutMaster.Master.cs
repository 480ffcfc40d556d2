/*
 * Master layout shared by the admin dashboard pages. In Page_Init it resolves the UI context and
 * registers the notification flush, before any content page handlers run. In Page_Load it uses
 * that context to set the page title and bind the header. Content pages call SetActivePage to
 * highlight their sidebar entry.
 */
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Pages.Controls;
using melroNix.Kentico.MFA.Web;
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace melroNix.Kentico.MFA.Pages
{
    /// <summary>
    /// Admin dashboard layout (sidebar, topbar, contact modal).
    /// </summary>
    public partial class MoAdminLayoutMaster : System.Web.UI.MasterPage
    {
        protected global::melroNix.Kentico.MFA.Pages.Controls.MoAdminHeader headerControl;
        protected global::melroNix.Kentico.MFA.Pages.Controls.MoAdminSidebar sidebarControl;
        protected global::melroNix.Kentico.MFA.Pages.Controls.MoTfaGlobalToggles tfaTogglesControl;
        protected global::melroNix.Kentico.MFA.Pages.Controls.MoContactUsForm contactControl;
        protected global::System.Web.UI.HtmlControls.HtmlTitle pageTitle;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder head;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;

        /// <summary>
        /// Resolved once per request in Page_Init. If the service scope returns null, Page_Load
        /// leaves the title and header unbound.
        /// </summary>
        protected PluginUiContext Ui { get; private set; }

        protected void Page_Init(object sender, EventArgs e)
        {
            Ui = PluginServiceScope.Resolve<PluginUiContext>();
            // Registered during Init, ahead of content page event handlers, so notices they queue
            // later in the request can still be flushed.
            UiNotificationHelper.FlushOnPreRenderComplete(Page);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Ui == null)
            {
                return;
            }

            pageTitle.Text = Ui.PluginName;
            headerControl.Bind(Ui);
        }

        /// <summary>
        /// Highlights the sidebar item for the current admin page.
        /// </summary>
        public void SetActivePage(string pageKey)
        {
            // The null-conditional call turns the highlight into a no-op when the sidebar control
            // is null.
            sidebarControl?.SetActivePage(pageKey);
        }
    }
}
