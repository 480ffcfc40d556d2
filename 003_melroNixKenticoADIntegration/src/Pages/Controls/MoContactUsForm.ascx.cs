using System.Web.UI;

namespace melroNix.Kentico.ADIntegration.Pages.Controls
{
    /// <summary>
    /// Contact form of the admin layout's support modal.
    /// </summary>
    public partial class MoContactUsForm : UserControl
    {
    }
}
