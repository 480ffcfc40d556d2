/*
 * Code-behind of the contact form in the admin support modal. The submit button resolves the
 * contact use case from the plugin service scope, sends the name, email and message as one
 * request, and reports the outcome through UI notifications.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using melroNix.Kentico.ADIntegration.Application.Dto;
using melroNix.Kentico.ADIntegration.Application.UseCases;
using melroNix.Kentico.ADIntegration.DependencyInjection;
using melroNix.Kentico.ADIntegration.Web;

namespace melroNix.Kentico.ADIntegration.Pages.Controls
{
    /// <summary>
    /// Contact form of the admin layout's support modal.
    /// </summary>
    public partial class MoContactUsForm : UserControl
    {
        protected TextBox txtContactName;
        protected TextBox txtContactEmail;
        protected TextBox txtContactMessage;
        protected Button btnSubmitQuery;

        protected async void btnSubmitQuery_Click(object sender, EventArgs e)
        {
            var useCase = PluginServiceScope.Resolve<ISubmitContactQueryUseCase>();
            // If the scope cannot supply the use case, the user sees an error and no request is
            // made.
            if (useCase == null)
            {
                UiNotificationHelper.Error("Contact service is unavailable.");
                return;
            }

            var result = await useCase.ExecuteAsync(new ContactUsQueryRequest
            {
                Name = txtContactName.Text,
                Email = txtContactEmail.Text,
                Message = txtContactMessage.Text
            }).ConfigureAwait(true);
            if (!result.Success)
            {
                // The fields keep their text on failure so the user can resubmit without retyping.
                UiNotificationHelper.Error(result.Message ?? "Unable to submit your query.");
                return;
            }

            UiNotificationHelper.Success("Your query has been sent. We will get back to you soon.");
            // Only the message box is cleared after success; name and email stay filled for a
            // further query.
            txtContactMessage.Text = string.Empty;
        }
    }
}
