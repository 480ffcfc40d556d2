<%@ Page Language="C#" Async="true" Inherits="melroNix.Kentico.MFA.Pages.MoConfigureTfa" %>
<%-- Sign-in step: the user sets up one of the enabled two-factor methods. The method keys are the buttons' CommandArguments. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Set up two-factor authentication</title>
    <link rel="stylesheet" href="../css/melroNix.css" />
    <script src="../js/moNotify.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Set up two-factor authentication</h1>
        <asp:HiddenField ID="hidExpandedMethod" runat="server" />
        <asp:HiddenField ID="hidEmailOtpTxnId" runat="server" />
        <asp:HiddenField ID="hidSmsOtpTxnId" runat="server" />
        <asp:Panel ID="pnlNoMethods" runat="server" Visible="false">
            <p>No two-factor method is enabled. Contact your administrator.</p>
        </asp:Panel>
        <asp:Panel ID="pnlGoogle" runat="server">
            <h2>Google Authenticator</h2>
            <p><asp:Button ID="btnOpenGoogle" runat="server" Text="Set up" CommandArgument="Google Authenticator" OnClick="OpenMethod_Click" /></p>
            <asp:Panel ID="pnlGoogleSetup" runat="server" Visible="false">
                <p>Scan the code with the app, or enter the key by hand.</p>
                <asp:Image ID="imgGoogleQr" runat="server" Visible="false" AlternateText="QR code" />
                <asp:Literal ID="litGoogleKey" runat="server" />
                <p><asp:Label runat="server" AssociatedControlID="txtGoogleCode" Text="Passcode" /><br />
                    <asp:TextBox ID="txtGoogleCode" runat="server" autocomplete="off" /></p>
                <p><asp:Button ID="btnVerifyGoogle" runat="server" Text="Verify" CommandArgument="Google Authenticator" OnClick="VerifyAuthenticator_Click" /></p>
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="pnlMicrosoft" runat="server">
            <h2>Microsoft Authenticator</h2>
            <p><asp:Button ID="btnOpenMicrosoft" runat="server" Text="Set up" CommandArgument="Microsoft Authenticator" OnClick="OpenMethod_Click" /></p>
            <asp:Panel ID="pnlMicrosoftSetup" runat="server" Visible="false">
                <p>Scan the code with the app, or enter the key by hand.</p>
                <asp:Image ID="imgMicrosoftQr" runat="server" Visible="false" AlternateText="QR code" />
                <asp:Literal ID="litMicrosoftKey" runat="server" />
                <p><asp:Label runat="server" AssociatedControlID="txtMicrosoftCode" Text="Passcode" /><br />
                    <asp:TextBox ID="txtMicrosoftCode" runat="server" autocomplete="off" /></p>
                <p><asp:Button ID="btnVerifyMicrosoft" runat="server" Text="Verify" CommandArgument="Microsoft Authenticator" OnClick="VerifyAuthenticator_Click" /></p>
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="pnlEmail" runat="server">
            <h2>OTP over Email</h2>
            <p><asp:Button ID="btnOpenEmail" runat="server" Text="Set up" CommandArgument="OTP over Email" OnClick="OpenMethod_Click" /></p>
            <asp:Panel ID="pnlEmailSetup" runat="server" Visible="false">
                <p><asp:Label runat="server" AssociatedControlID="txtEmail" Text="Email" /><br />
                    <asp:TextBox ID="txtEmail" runat="server" /></p>
                <p><asp:Button ID="btnSendEmailOtp" runat="server" Text="Send code" CommandArgument="OTP over Email" OnClick="SendOtp_Click" /></p>
                <asp:Panel ID="pnlEmailOtpEntry" runat="server" Visible="false">
                    <p><asp:Label runat="server" AssociatedControlID="txtEmailOtp" Text="Code" /><br />
                        <asp:TextBox ID="txtEmailOtp" runat="server" autocomplete="off" /></p>
                    <p><asp:Button ID="btnVerifyEmailOtp" runat="server" Text="Verify" CommandArgument="OTP over Email" OnClick="VerifyOtp_Click" /></p>
                </asp:Panel>
            </asp:Panel>
        </asp:Panel>
        <asp:Panel ID="pnlSms" runat="server">
            <h2>OTP over SMS</h2>
            <p><asp:Button ID="btnOpenSms" runat="server" Text="Set up" CommandArgument="OTP over SMS" OnClick="OpenMethod_Click" /></p>
            <asp:Panel ID="pnlSmsSetup" runat="server" Visible="false">
                <p><asp:Label runat="server" AssociatedControlID="txtPhone" Text="Phone number" /><br />
                    <asp:TextBox ID="txtPhone" runat="server" /></p>
                <p><asp:Button ID="btnSendSmsOtp" runat="server" Text="Send code" CommandArgument="OTP over SMS" OnClick="SendOtp_Click" /></p>
                <asp:Panel ID="pnlSmsOtpEntry" runat="server" Visible="false">
                    <p><asp:Label runat="server" AssociatedControlID="txtSmsOtp" Text="Code" /><br />
                        <asp:TextBox ID="txtSmsOtp" runat="server" autocomplete="off" /></p>
                    <p><asp:Button ID="btnVerifySmsOtp" runat="server" Text="Verify" CommandArgument="OTP over SMS" OnClick="VerifyOtp_Click" /></p>
                </asp:Panel>
            </asp:Panel>
        </asp:Panel>
    </form>
</body>
</html>
