<%@ Control Language="C#" Inherits="melroNix.Kentico.ADIntegration.Pages.Controls.MoContactUsForm" %>
<div class="mo-contact-form">
    <label>Name <asp:TextBox ID="txtContactName" runat="server" /></label>
    <label>Email <asp:TextBox ID="txtContactEmail" runat="server" /></label>
    <label>Message <asp:TextBox ID="txtContactMessage" runat="server" TextMode="MultiLine" Rows="4" /></label>
    <asp:Button ID="btnSubmitQuery" runat="server" Text="Send" CssClass="mo-btn" OnClick="btnSubmitQuery_Click" />
</div>
