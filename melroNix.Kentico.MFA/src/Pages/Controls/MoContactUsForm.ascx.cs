/*
 * Code-behind of a contact form. On submit it resolves the contact use case from the plugin
 * service scope and sends the three text boxes as one request. It reports every outcome, including
 * a missing service, through UI notifications rather than exceptions.
 */
using System;
using System.Web.UI;
using melroNix.Kentico.MFA.Application.Dto;
using melroNix.Kentico.MFA.Application.UseCases;
using melroNix.Kentico.MFA.DependencyInjection;
using melroNix.Kentico.MFA.Web;

namespace melroNix.Kentico.MFA.Pages.Controls
{
    /// <summary>
    /// Contact form of the admin layout's support modal.
    /// </summary>
    public partial class MoContactUsForm : UserControl
    {
        protected global::System.Web.UI.WebControls.TextBox txtContactName;
        protected global::System.Web.UI.WebControls.TextBox txtContactEmail;
        protected global::System.Web.UI.WebControls.TextBox txtContactMessage;

        protected async void btnSubmitQuery_Click(object sender, EventArgs e)
        {
            // Resolved on each click rather than held in a field. A null here stops with an error,
            // and nothing is sent.
            var useCase = PluginServiceScope.Resolve<ISubmitContactQueryUseCase>();
            if (useCase == null)
            {
                UiNotificationHelper.Error("Contact service is unavailable.");
                return;
            }

            // ConfigureAwait(true) resumes on the page's context, which the text box and
            // notification calls after the await rely on. Values are passed as typed, with no
            // trimming or checks here.
            var result = await useCase.ExecuteAsync(new ContactUsQueryRequest
            {
                Name = txtContactName.Text,
                Email = txtContactEmail.Text,
                Message = txtContactMessage.Text
            }).ConfigureAwait(true);

            if (result == null || !result.Success)
            {
                // A null result or a result without a message falls back to the generic text.
                UiNotificationHelper.Error(result?.Message ?? "Unable to submit your query.");
                return;
            }

            // Only the message is cleared on success, so the name and email stay filled for a
            // further query.
            txtContactMessage.Text = string.Empty;
            UiNotificationHelper.Success("Your query has been sent. We will get back to you shortly.");
        }
    }
}
