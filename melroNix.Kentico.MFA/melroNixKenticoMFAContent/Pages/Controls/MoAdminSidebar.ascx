<%@ Control Language="C#" Inherits="melroNix.Kentico.MFA.Pages.Controls.MoAdminSidebar" %>
<ul class="mo-sidebar">
    <li class="<%= ActivePageKey == "authenticatorApp" ? "mo-active" : "" %>"><a href="moAuthenticatorApp.aspx">Authenticator app</a></li>
    <li class="<%= ActivePageKey == "otpEmail" ? "mo-active" : "" %>"><a href="moOTPOverEmail.aspx">OTP over e-mail</a></li>
    <li class="<%= ActivePageKey == "otpSms" ? "mo-active" : "" %>"><a href="moOTPOverSMS.aspx">OTP over SMS</a></li>
    <li class="<%= ActivePageKey == "tfaSettings" ? "mo-active" : "" %>"><a href="moTfaSettings.aspx">2FA settings</a></li>
    <li class="<%= ActivePageKey == "troubleshoot" ? "mo-active" : "" %>"><a href="moTroubleshoot.aspx">Troubleshoot</a></li>
    <li><a href="moAccountSetup.aspx">Account setup</a></li>
</ul>
