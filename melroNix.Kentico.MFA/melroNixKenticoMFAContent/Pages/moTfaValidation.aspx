<%@ Page Language="C#" Async="true" Inherits="melroNix.Kentico.MFA.Pages.MoTfaValidation" %>
<%-- Sign-in step: the user enters the code of the configured two-factor method. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Two-factor authentication</title>
    <link rel="stylesheet" href="../css/melroNix.css" />
    <script src="../js/moNotify.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Two-factor authentication</h1>
        <asp:HiddenField ID="hidMethodKey" runat="server" />
        <asp:HiddenField ID="hidOtpTxnId" runat="server" />
        <asp:Literal ID="litMethodHint" runat="server" />
        <asp:Panel ID="pnlNotConfigured" runat="server" Visible="false">
            <p>Two-factor authentication is not set up for your account. Contact your administrator.</p>
        </asp:Panel>
        <asp:Panel ID="pnlDestinationMismatch" runat="server" Visible="false">
            <p><asp:Literal ID="litMismatchMessage" runat="server" /></p>
        </asp:Panel>
        <asp:Panel ID="pnlAuthenticator" runat="server" Visible="false">
            <p><asp:Label runat="server" AssociatedControlID="txtAuthenticatorCode" Text="Passcode from your authenticator app" /><br />
                <asp:TextBox ID="txtAuthenticatorCode" runat="server" autocomplete="off" /></p>
            <p><asp:Button ID="btnVerifyAuthenticator" runat="server" Text="Verify" OnClick="Verify_Click" /></p>
        </asp:Panel>
        <asp:Panel ID="pnlOtp" runat="server" Visible="false">
            <asp:Literal ID="litOtpDestination" runat="server" />
            <p><asp:Label runat="server" AssociatedControlID="txtOtpCode" Text="Code" /><br />
                <asp:TextBox ID="txtOtpCode" runat="server" autocomplete="off" /></p>
            <p><asp:Button ID="btnVerifyOtp" runat="server" Text="Verify" OnClick="Verify_Click" />
                <asp:Button ID="btnResendOtp" runat="server" Text="Send a new code" OnClick="ResendOtp_Click" /></p>
        </asp:Panel>
    </form>
</body>
</html>
