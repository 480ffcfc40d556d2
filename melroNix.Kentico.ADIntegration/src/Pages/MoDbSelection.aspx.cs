/*
 * Onboarding step where the admin picks a connection string from web.config. The list is filled on
 * the first GET only; Save stores the chosen name, Test checks it, and Continue moves on. Save
 * enables Test and disables Continue, and only a successful Test enables Continue, so each newly
 * saved choice has to pass a test before the admin can proceed. When the plugin needs no database
 * connection, the page skips straight to the next step.
 */
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;
using System;
using System.Web.UI.WebControls;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public class MoDbSelection : MoOnboardingPageBase
    {
        protected DropDownList ddlConnectionStrings;
        protected Button btnSave;
        protected Button btnTest;
        protected Button btnContinue;
        protected Literal litPluginName;

        protected override OnboardingPageKind? PageKind => OnboardingPageKind.Database;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Ui != null)
                litPluginName.Text = Ui.PluginName;

            // Checked before binding, so a skipped step never loads the list. A null Ui does not
            // skip.
            if (Ui != null && !Ui.IsDbConnectionNeeded)
            {
                RedirectToNextOnboardingStep();
                return;
            }

            // On postbacks the items come back from view state, and rebinding would clear them and
            // reset the selection.
            if (!IsPostBack)
                BindConnectionStrings();
        }

        protected void btnSave_Click(object sender, EventArgs e)
        {
            var connectionStringService = GetService<IConnectionStringService>();
            // The placeholder item has an empty value, so leaving it selected lands here too.
            if (connectionStringService == null || string.IsNullOrEmpty(ddlConnectionStrings.SelectedValue))
            {
                NotifyError("Select a connection string from web.config.");
                return;
            }

            try
            {
                connectionStringService.SaveSelectedConnectionString(ddlConnectionStrings.SelectedValue);
                NotifySuccess("Connection string saved.");
                btnTest.Enabled = true;
                btnContinue.Enabled = false;
            }
            catch
            {
                // Any exception from saving gets the same error and leaves both buttons as they
                // were.
                NotifyError("Error saving  connection string");
                return;
            }         
        }

        protected void btnTest_Click(object sender, EventArgs e)
        {
            var connectionStringService = GetService<IConnectionStringService>();
            if (connectionStringService == null || string.IsNullOrEmpty(ddlConnectionStrings.SelectedValue))
            {
                NotifyError("Select a connection string first.");
                return;
            }

            var success = connectionStringService.TestConnection(ddlConnectionStrings.SelectedValue);
            if (success)
            {
                NotifySuccess("Connection successful.");
                btnContinue.Enabled = true;
            }
            else
            {
                NotifyError("Could not connect. Verify the connection string in web.config.");
                btnContinue.Enabled = false;
            }
        }

        protected void btnContinue_Click(object sender, EventArgs e)
        {
            RedirectToNextOnboardingStep();
        }

        private void BindConnectionStrings()
        {
            var connectionStringService = GetService<IConnectionStringService>();
            if (connectionStringService == null)
                return;

            var connectionStrings = connectionStringService.GetAvailableConnectionStrings();
            ddlConnectionStrings.Items.Clear();
            ddlConnectionStrings.Items.Add(new ListItem("-- Select connection string --", string.Empty));

            foreach (var entry in connectionStrings)
            {
                // An entry with Key "A" and Value "B" shows as "A [B]", and with an empty Value
                // just "A". The item's value is always the key.
                var display = string.IsNullOrEmpty(entry.Value) ? entry.Key : $"{entry.Key} [{entry.Value}]";
                ddlConnectionStrings.Items.Add(new ListItem(display, entry.Key));
            }

            // A count of 1 means only the placeholder was added.
            if (ddlConnectionStrings.Items.Count <= 1)
                NotifyWarning("No connection strings found in web.config.");
        }
    }
}
