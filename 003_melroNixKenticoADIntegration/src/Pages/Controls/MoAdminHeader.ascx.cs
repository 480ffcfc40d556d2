using System.Web.UI;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages.Controls
{
    /// <summary>
    /// Top bar of the admin layout. The layout binds it to the plugin context on load.
    /// </summary>
    public partial class MoAdminHeader : UserControl
    {
        protected PluginUiContext Ui { get; private set; }

        public void Bind(PluginUiContext ui)
        {
            Ui = ui;
        }
    }
}
