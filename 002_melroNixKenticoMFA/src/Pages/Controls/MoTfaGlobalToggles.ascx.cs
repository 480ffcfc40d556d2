using System.Web.UI;

namespace melroNix.Kentico.MFA.Pages.Controls
{
    /// <summary>
    /// Switches for two-factor sign-in of users and of admins, shown in the admin layout.
    /// </summary>
    public partial class MoTfaGlobalToggles : UserControl
    {
    }
}
