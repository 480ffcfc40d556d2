using System.Web.UI;

namespace melroNix.Kentico.ADIntegration.Pages.Controls
{
    /// <summary>
    /// Navigation of the admin layout.
    /// </summary>
    public partial class MoAdSidebar : UserControl
    {
    }
}
