using System.Web.UI;

namespace melroNix.Kentico.MFA.Pages.Controls
{
    /// <summary>
    /// Navigation of the admin layout; the page being shown marks its own item active.
    /// </summary>
    public partial class MoAdminSidebar : UserControl
    {
        protected string ActivePageKey { get; private set; }

        public void SetActivePage(string pageKey)
        {
            ActivePageKey = pageKey;
        }
    }
}
