/*
 * Edits the LDAP connection settings and fills the Base DN dropdowns from the directory. On the
 * first request it adds placeholder items, binds the saved settings and registers a page task that
 * tests the saved connection and, if the test succeeds, loads the organizational units. Test
 * Connection first validates and saves the form through the settings service, then runs the test,
 * and reloads the dropdowns only after a successful test. Save Base DN writes only the selected
 * User Base DN back into the stored settings. The Group Base DN dropdown is disabled on every path
 * that touches it. Port and protocol mismatches produce a hint or warning but never block a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.WebControls;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public partial class MoAdConnection : MoDashboardPageBase
    {
        protected DropDownList ddlDirectoryServer;
        protected DropDownList ddlProtocol;
        protected TextBox txtServer;
        protected TextBox txtPort;
        protected TextBox txtUsername;
        protected TextBox txtPassword;
        protected Literal litPasswordRequired;
        protected Literal litPasswordHint;
        protected DropDownList ddlUserBaseDn;
        protected DropDownList ddlGroupBaseDn;
        protected Panel pnlProtocolHint;
        protected Literal litProtocolHint;
        protected Button btnSaveBaseDn;
        protected Button btnTestConnection;
        protected Panel pnlTestResult;
        protected Literal litTestResult;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Placeholders are added before anything else, so both dropdowns have an
                // empty-valued item even when the preload is skipped or fails.
                EnsureBaseDnPlaceholders();
                BindForm();
                // The preload runs only on the first request; on postbacks the dropdown items come
                // back from view state.
                RegisterAsyncTask(new PageAsyncTask(BeginPreloadBaseDns, EndPreloadBaseDns, null, null));
            }

            // This runs on every request, so the hint always matches the port and protocol being
            // rendered.
            UpdateProtocolHint();
            ddlGroupBaseDn.Enabled = false;
        }

        protected void ddlProtocol_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The port is changed only when it is not a number or is the other protocol's default;
            // a custom port is kept. For example, switching to ldaps turns "389" into "636" and
            // "abc" into "636", but leaves "10389" as it is.
            if (!int.TryParse(txtPort.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                txtPort.Text = IsLdapsSelected()
                    ? "636"
                    : "389";
            }
            else if (IsLdapsSelected() && txtPort.Text == "389")
            {
                txtPort.Text = "636";
            }
            else if (!IsLdapsSelected() && txtPort.Text == "636")
            {
                txtPort.Text = "389";
            }

            UpdateProtocolHint();
        }

        protected async void btnTestConnection_Click(object sender, EventArgs e)
        {
            var logger = GetService<IPluginLogger>();

            // When validation, the service lookup or the save fails, TrySaveConnection has already
            // notified the user, and no test is run.
            if (!TrySaveConnection(out var settings))
            {
                return;
            }

            // The log line records only the server, port and SSL flag; the username and password
            // are not logged.
            logger?.LogInformation("[AD Connection] Testing LDAP connection (server=" + settings.Server
                + ", port=" + settings.Port.ToString()
                + ", ssl=" + settings.UseSsl.ToString() + ").");

            var testSucceeded = await RunConnectionTestAsync().ConfigureAwait(true);
            // Rebinding from the saved settings clears the password box, refreshes the password
            // hint and shows the normalized port, whatever the outcome of the test.
            BindConnectionFields(settings);

            if (testSucceeded)
            {
                // Dropdowns are reloaded only after a successful test, with the stored User and
                // Group Base DNs preselected when they are among the results.
                await LoadBaseDnDropdownsAsync(settings.UserBaseDn, settings.GroupBaseDn).ConfigureAwait(true);
            }

            UpdateProtocolHint();
        }

        protected void btnSaveBaseDn_Click(object sender, EventArgs e)
        {
            var logger = GetService<IPluginLogger>();
            var settingsService = GetService<ILdapConnectionSettingsService>();
            if (settingsService == null)
            {
                NotifyError("LDAP settings service is unavailable.");
                return;
            }

            // The placeholder's value is empty, so leaving it selected is caught by the blank
            // check below.
            var userBaseDn = (ddlUserBaseDn.SelectedValue ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(userBaseDn))
            {
                logger?.LogWarning("[AD Connection] Save Base DN blocked: User Base DN not selected.");
                NotifyWarning("Select a User Base DN before saving.");
                return;
            }

            try
            {
                // Only UserBaseDn is replaced; the server, credentials and GroupBaseDn stay as
                // they were stored.
                var settings = settingsService.Load();
                settings.UserBaseDn = userBaseDn;
                settingsService.Save(settings);
                logger?.LogInformation("[AD Connection] User Base DN saved: " + userBaseDn);
                NotifySuccess("User Base DN saved.");
                // BindForm refreshes only the connection fields; the dropdown items and selection
                // stay as they were posted.
                BindForm();
            }
            catch (Exception ex)
            {
                logger?.LogError("[AD Connection] Failed to save User Base DN.", ex);
                NotifyError("Unable to save Base DN. Please try again.");
            }
        }

        /// <summary>
        /// Returns false after notifying the user in three cases: a missing service, failed
        /// validation, or an exception while saving. In the last case the out value is the built
        /// settings object, not null, so callers must rely on the return value.
        /// </summary>
        private bool TrySaveConnection(out LdapConnectionSettings settings)
        {
            settings = null;
            var logger = GetService<IPluginLogger>();
            var settingsService = GetService<ILdapConnectionSettingsService>();
            if (settingsService == null)
            {
                NotifyError("LDAP settings service is unavailable.");
                return false;
            }

            if (!TryBuildConnectionSettings(settingsService, out settings, out var error))
            {
                logger?.LogWarning("[AD Connection] Save blocked: " + error);
                NotifyWarning(error);
                return false;
            }

            // The mismatch warning is advisory only; the save continues.
            WarnIfProtocolPortMismatch(settings);

            try
            {
                logger?.LogInformation("[AD Connection] Saving LDAP settings (server=" + settings.Server
                    + ", port=" + settings.Port.ToString()
                    + ", ssl=" + settings.UseSsl.ToString() + ").");
                settingsService.Save(settings);
                logger?.LogInformation("[AD Connection] LDAP settings saved.");
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError("[AD Connection] Failed to save LDAP connection settings.", ex);
                NotifyError("Unable to save connection settings. Please try again.");
                return false;
            }
        }

        /// <summary>
        /// Ends in one of three outcomes: a missing service, a false result, or an exception. Each
        /// raises a notification and also writes the same text into the persistent result panel.
        /// Exceptions are turned into readable text by BuildFriendlyTestError.
        /// </summary>
        private async Task<bool> RunConnectionTestAsync()
        {
            var logger = GetService<IPluginLogger>();
            var directory = GetService<IAdConnectionTestService>();
            if (directory == null)
            {
                NotifyError("AD directory service is unavailable.");
                ShowTestResult(false, "AD directory service is unavailable.");
                return false;
            }

            try
            {
                var ok = await directory.TestConnectionAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
                if (ok)
                {
                    logger?.LogInformation("[AD Connection] Connection test succeeded.");
                    NotifySuccess("AD / LDAP connection test succeeded.");
                    ShowTestResult(true, "AD / LDAP connection test succeeded.");
                    return true;
                }

                logger?.LogWarning("[AD Connection] Connection test failed.");
                NotifyError("AD / LDAP connection test failed. Check server, port, protocol, username, and password.");
                ShowTestResult(false, "AD / LDAP connection test failed. Check server, port, protocol, username, and password.");
                return false;
            }
            catch (Exception ex)
            {
                logger?.LogError("[AD Connection] Connection test failed with exception.", ex);
                var friendlyError = BuildFriendlyTestError(ex);
                NotifyError(friendlyError);
                ShowTestResult(false, friendlyError);
                return false;
            }
        }

        /// <summary>
        /// Mono waits for a registered task on the request thread itself, where the preload's
        /// continuations are posted, so the task reports completion at once and the preload runs as
        /// an operation of the request's synchronization context, which ends it before
        /// PreRenderComplete.
        /// </summary>
        private IAsyncResult BeginPreloadBaseDns(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            PreloadBaseDns();
            var completion = new TaskCompletionSource<object>(state);
            completion.SetResult(null);
            // The callback receives the same already-completed task that is returned, so the page
            // moves straight to EndPreloadBaseDns.
            callback?.Invoke(completion.Task);
            return completion.Task;
        }

        /// <summary>
        /// There is nothing to collect: the returned task carries a null result, and the preload
        /// handles its own errors.
        /// </summary>
        private void EndPreloadBaseDns(IAsyncResult result)
        {
        }

        private async void PreloadBaseDns() => await TryPreloadBaseDnsAsync().ConfigureAwait(true);

        /// <summary>
        /// Skips silently when a service is missing or when no server or username has been saved
        /// yet. A failed test also returns without a message. A thrown exception is logged only at
        /// debug level, so an unreachable server produces no notification on first load.
        /// </summary>
        private async Task TryPreloadBaseDnsAsync()
        {
            var settingsService = GetService<ILdapConnectionSettingsService>();
            var directory = GetService<IAdConnectionTestService>();
            var logger = GetService<IPluginLogger>();
            if (settingsService == null || directory == null)
            {
                return;
            }

            var settings = settingsService.Load();
            if (string.IsNullOrWhiteSpace(settings.Server) || string.IsNullOrWhiteSpace(settings.Username))
            {
                return;
            }

            try
            {
                var ok = await directory.TestConnectionAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
                if (!ok)
                {
                    return;
                }

                // LoadBaseDnDropdownsAsync has its own catch, so a failure to list OUs during the
                // preload still shows a warning, unlike a failed test.
                await LoadBaseDnDropdownsAsync(settings.UserBaseDn, settings.GroupBaseDn).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                logger?.LogDebug("[AD Connection] Skipped Base DN preload: " + ex.Message);
            }
        }

        /// <summary>
        /// One directory call fills both dropdowns from the same list, and a null list is treated
        /// as empty, which leaves only the placeholders. If the call or the binding throws, a
        /// warning is shown and EnsureBaseDnPlaceholders makes sure each dropdown has at least its
        /// placeholder.
        /// </summary>
        private async Task LoadBaseDnDropdownsAsync(string selectedUserDn, string selectedGroupDn)
        {
            var logger = GetService<IPluginLogger>();
            var directory = GetService<IAdConnectionTestService>();
            if (directory == null)
            {
                return;
            }

            try
            {
                logger?.LogDebug("[AD Connection] Loading Base DNs from AD.");
                var ous = await directory.GetOusAsync().ConfigureAwait(true) ?? new List<string>();
                BindBaseDnDropdown(ddlUserBaseDn, ous, selectedUserDn,
                    "-- Select User Base DN --");
                BindBaseDnDropdown(ddlGroupBaseDn, ous, selectedGroupDn,
                    "-- Select Group Base DN --");
                ddlGroupBaseDn.Enabled = false;
                // The logged count is the raw list size, before blank and duplicate entries are
                // removed.
                logger?.LogInformation("[AD Connection] Loaded " + ous.Count.ToString() + " Base DN(s).");
            }
            catch (Exception ex)
            {
                logger?.LogError("[AD Connection] Failed to load Base DNs.", ex);
                NotifyWarning("Connection succeeded, but Base DNs could not be loaded. You can retry Save and Test Connection.");
                EnsureBaseDnPlaceholders();
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch with the empty-valued placeholder first. Blank entries
        /// are dropped, and duplicates that differ only in case are merged, keeping the first
        /// spelling. For example, ["OU=A,DC=x", "ou=a,dc=x", ""] gives the placeholder plus
        /// "OU=A,DC=x". A stored value that is not found leaves the placeholder selected.
        /// </summary>
        private static void BindBaseDnDropdown(DropDownList dropdown, IEnumerable<string> ous, string selectedValue, string placeholder)
        {
            if (dropdown == null)
            {
                return;
            }

            dropdown.Items.Clear();
            dropdown.Items.Add(new ListItem(placeholder, string.Empty));

            foreach (var ou in ous.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                dropdown.Items.Add(new ListItem(ou, ou));
            }

            if (!string.IsNullOrWhiteSpace(selectedValue))
            {
                var match = dropdown.Items.FindByValue(selectedValue);
                if (match != null)
                {
                    dropdown.SelectedValue = selectedValue;
                }
            }
        }

        /// <summary>
        /// Adds a placeholder only to a list that is empty; lists that already have items,
        /// including loaded OUs, are left untouched.
        /// </summary>
        private void EnsureBaseDnPlaceholders()
        {
            if (ddlUserBaseDn.Items.Count == 0)
            {
                ddlUserBaseDn.Items.Add(new ListItem(
                    "-- Select User Base DN --",
                    string.Empty));
            }

            if (ddlGroupBaseDn.Items.Count == 0)
            {
                ddlGroupBaseDn.Items.Add(new ListItem(
                    "-- Select Group Base DN --",
                    string.Empty));
            }

            ddlGroupBaseDn.Enabled = false;
        }

        private void BindForm()
        {
            var settingsService = GetService<ILdapConnectionSettingsService>();
            if (settingsService == null)
            {
                return;
            }

            BindConnectionFields(settingsService.Load());
        }

        private void BindConnectionFields(LdapConnectionSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            // The protocol is derived from UseSsl alone. A port of zero or less is shown as that
            // protocol's default, e.g. UseSsl with port 0 shows "636".
            ddlProtocol.SelectedValue = settings.UseSsl
                ? "ldaps"
                : "ldap";
            txtServer.Text = settings.Server ?? string.Empty;
            txtPort.Text = settings.Port > 0
                ? settings.Port.ToString(CultureInfo.InvariantCulture)
                : (settings.UseSsl ? "636" : "389");
            txtUsername.Text = settings.Username ?? string.Empty;
            // Only whether a password is stored affects the page: the required marker and the hint
            // change, and the value itself is never written into any control.
            var hasPassword = !string.IsNullOrEmpty(settings.Password);
            litPasswordRequired.Text = hasPassword ? string.Empty : "<span class=\"mo-required\">*</span>";
            litPasswordHint.Text = hasPassword
                ? "<div class=\"mo-muted\" style=\"margin-top:0.35rem;\">A password is already saved. Leave blank to keep it.</div>"
                : "<div class=\"mo-muted\" style=\"margin-top:0.35rem;\">Password is required for the first save.</div>";
            // Never echo a stored password back into the browser. The password textbox
            // renders its value attribute itself, so clear it here rather than fighting
            // the control over ownership of Text.
            txtPassword.Attributes.Remove("value");
            txtPassword.Text = string.Empty;
        }

        private void ShowTestResult(bool success, string message)
        {
            // The UTC time is formatted with the invariant culture, so repeated tests show
            // different stamps. The whole text is HTML-encoded because the exception message can
            // contain arbitrary characters.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var display = (message ?? string.Empty) + " (" + timestamp + " UTC)";
            pnlTestResult.Visible = true;
            var css = success ? "mo-badge mo-badge-active" : "mo-badge mo-badge-inactive";
            litTestResult.Text = "<span class=\"" + css + "\">" + System.Web.HttpUtility.HtmlEncode(display) + "</span>";
        }

        /// <summary>
        /// Validates in a fixed order (server, username, port, password) and reports only the first
        /// failure. The server and username are trimmed, but the password is not. The port must
        /// parse and fall within 1–65535, so "0" and "70000" both fail. A password is required only
        /// when none is stored yet.
        /// </summary>
        private bool TryBuildConnectionSettings(ILdapConnectionSettingsService service, out LdapConnectionSettings settings, out string error)
        {
            settings = null;
            error = null;
            var server = (txtServer.Text ?? string.Empty).Trim();
            var username = (txtUsername.Text ?? string.Empty).Trim();
            var portText = (txtPort.Text ?? string.Empty).Trim();
            var password = txtPassword.Text ?? string.Empty;
            var existing = service.Load();
            var hasStoredPassword = !string.IsNullOrEmpty(existing?.Password);

            if (string.IsNullOrWhiteSpace(server))
            {
                error = "Server IP / Domain is required.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                error = "Username is required.";
                return false;
            }

            if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port <= 0 || port > 65535)
            {
                error = "Port must be a number between 1 and 65535.";
                return false;
            }

            if (!hasStoredPassword && string.IsNullOrWhiteSpace(password))
            {
                error = "Password is required when no password has been saved yet.";
                return false;
            }

            settings = new LdapConnectionSettings
            {
                Server = server,
                Port = port,
                UseSsl = IsLdapsSelected(),
                Username = username,
                Password = !string.IsNullOrWhiteSpace(password) ? password : existing?.Password ?? string.Empty,
                UserBaseDn = existing?.UserBaseDn ?? string.Empty,
                GroupBaseDn = existing?.GroupBaseDn ?? string.Empty
            };

            return true;
        }

        /// <summary>
        /// At most one warning is raised, and only for the exact pairs LDAPS on 389 and LDAP on
        /// 636.
        /// </summary>
        private void WarnIfProtocolPortMismatch(LdapConnectionSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            if (settings.UseSsl && settings.Port == 389)
            {
                NotifyWarning("LDAPS is selected with port 389. Port 636 is typical for LDAPS.");
                return;
            }

            if (!settings.UseSsl && settings.Port == 636)
            {
                NotifyWarning("LDAP is selected with port 636. Port 389 is typical for LDAP (use LDAPS for 636).");
            }
        }

        private void UpdateProtocolHint()
        {
            // An unparsable port hides the hint instead of showing an error; the port's validity
            // is reported only when saving.
            if (!int.TryParse((txtPort.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port))
            {
                pnlProtocolHint.Visible = false;
                return;
            }

            if (IsLdapsSelected() && port == 389)
            {
                pnlProtocolHint.Visible = true;
                litProtocolHint.Text = "Note: LDAPS usually uses port 636.";
                return;
            }

            if (!IsLdapsSelected() && port == 636)
            {
                pnlProtocolHint.Visible = true;
                litProtocolHint.Text = "Note: Port 636 is usually LDAPS. Switch protocol to LDAPS if you intend to use SSL.";
                return;
            }

            pnlProtocolHint.Visible = false;
        }

        /// <summary>
        /// Checks run in order and the first match wins. For example, "The SSL certificate is
        /// invalid" maps to the SSL text because SSL is checked before "invalid", and "auth" also
        /// matches any message containing "authentication". An unmatched message is appended as it
        /// is, or "unknown error." if it is blank.
        /// </summary>
        private static string BuildFriendlyTestError(Exception ex)
        {
            var message = ex?.Message ?? string.Empty;
            if (message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Connection timed out. Verify the server address, port, firewall rules, and network reachability.";
            }

            if (message.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "SSL/TLS connection failed. Verify LDAPS settings and certificate trust on this host.";
            }

            if (message.IndexOf("credential", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("logon", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Authentication failed. Verify username and password.";
            }

            return "AD / LDAP connection test failed: "
                + (string.IsNullOrWhiteSpace(message) ? "unknown error." : message);
        }

        private bool IsLdapsSelected()
        {
            // The selected value is compared without regard to case, so "LDAPS" also counts as
            // LDAPS.
            return string.Equals(ddlProtocol.SelectedValue, "ldaps",
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
