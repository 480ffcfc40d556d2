/*
 * Dashboard page for the plugin's log settings and log file. The four level checkboxes are loaded
 * from the troubleshoot service model on the first GET and after each change or clear, so they
 * show stored values rather than posted ones. Any toggle writes all four levels at once, and Clear
 * empties the logs through the service. Download streams the log file as an attachment when it
 * exists and is not empty. The page also warns when the log directory is not writable and shows a
 * support email link when one is configured.
 */
using System;
using System.IO;
using System.Web.UI;
using melroNix.Kentico.ADIntegration.Application.Ports;
using melroNix.Kentico.ADIntegration.Infrastructure.Utils;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages
{
    public class MoTroubleshoot : MoDashboardPageBase
    {
        protected System.Web.UI.WebControls.Panel pnlWritableWarning;
        protected System.Web.UI.WebControls.CheckBox chkDebugLogs;
        protected System.Web.UI.WebControls.CheckBox chkInfoLogs;
        protected System.Web.UI.WebControls.CheckBox chkWarningLogs;
        protected System.Web.UI.WebControls.CheckBox chkErrorLogs;
        protected System.Web.UI.WebControls.Button btnDownloadLogs;
        protected System.Web.UI.WebControls.Button btnClearLogs;
        protected System.Web.UI.WebControls.HyperLink lnkSupportEmail;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                BindPage();
            }
        }

        protected void LogToggleChanged(object sender, EventArgs e)
        {
            var service = GetService<ITroubleshootService>();
            if (service == null)
            {
                NotifyError("Troubleshoot service is unavailable.");
                return;
            }

            // Each call writes the current state of its own box, not only the one that changed, so
            // the four stored settings match what was posted.
            service.SetLogLevelEnabled("LogDebugEnabled", chkDebugLogs.Checked);
            service.SetLogLevelEnabled("LogInfoEnabled", chkInfoLogs.Checked);
            service.SetLogLevelEnabled("LogWarningEnabled", chkWarningLogs.Checked);
            service.SetLogLevelEnabled("LogErrorEnabled", chkErrorLogs.Checked);
            NotifySuccess("Log settings updated.");
            BindPage();
        }

        protected void btnClearLogs_Click(object sender, EventArgs e)
        {
            var service = GetService<ITroubleshootService>();
            if (service == null)
            {
                NotifyError("Troubleshoot service is unavailable.");
                return;
            }

            var clearResult = service.ClearLogs();
            if (!clearResult.Success)
            {
                NotifyError(clearResult.Message ?? "Unable to clear logs.");
                return;
            }

            // The service's own message is used for success as well as for failure.
            NotifySuccess(clearResult.Message ?? "Logs cleared successfully.");
            BindPage();
        }

        protected void btnDownloadLogs_Click(object sender, EventArgs e)
        {
            var service = GetService<ITroubleshootService>();
            if (service == null)
            {
                NotifyError("Troubleshoot service is unavailable.");
                return;
            }

            var logPath = PluginUtils.ResolveLogFilePath();
            // A zero-length file counts as missing, so the admin is not handed an empty log.
            if (!File.Exists(logPath) || new FileInfo(logPath).Length == 0L)
            {
                NotifyWarning("Log file is not available yet. Enable logging and reproduce the issue first.");
                return;
            }

            // Clearing first keeps page markup out of the downloaded file.
            Response.Clear();
            Response.Buffer = true;
            Response.AddHeader("Content-Disposition", "attachment; filename=melroNixLog.log");
            Response.ContentType = "text/plain";
            // TransmitFile sends the file straight to the response without loading it into memory.
            Response.TransmitFile(logPath);
            Response.Flush();
            // Stops the rest of the page render from being appended after the file.
            Response.SuppressContent = true;
        }

        private void BindPage()
        {
            var service = GetService<ITroubleshootService>();
            if (service == null)
            {
                return;
            }

            var model = service.GetPageModel();
            chkDebugLogs.Checked = model.DebugLogsEnabled;
            chkInfoLogs.Checked = model.InfoLogsEnabled;
            chkWarningLogs.Checked = model.WarningLogsEnabled;
            chkErrorLogs.Checked = model.ErrorLogsEnabled;
            pnlWritableWarning.Visible = !model.IsLogDirectoryWritable;

            // With no support email the link keeps its markup text and URL.
            if (!string.IsNullOrEmpty(model.SupportEmail))
            {
                lnkSupportEmail.Text = model.SupportEmail;
                lnkSupportEmail.NavigateUrl = "mailto:" + model.SupportEmail;
            }
        }
    }
}
