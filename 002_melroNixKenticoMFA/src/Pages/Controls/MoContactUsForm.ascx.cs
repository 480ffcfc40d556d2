using System.Web.UI;

namespace melroNix.Kentico.MFA.Pages.Controls
{
    /// <summary>
    /// Contact form of the admin layout's support modal.
    /// </summary>
    public partial class MoContactUsForm : UserControl
    {
    }
}
