<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixKenticoMFAContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.MFA.Pages.MoAuthenticatorApp" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Authenticator app</h1>
    <asp:HiddenField ID="hidTfaFlow" runat="server" />
    <asp:HiddenField ID="hidTfaMethod" runat="server" />
    <asp:HiddenField ID="hidExpandedMethod" runat="server" />
    <div id="rowGoogle" runat="server" class="mo-method-row">
        <h2>Google Authenticator</h2>
        <asp:Panel ID="pnlGoogleConfigured" runat="server" Visible="false"><p>Configured</p></asp:Panel>
        <p><asp:CheckBox ID="chkEnableGoogle" runat="server" Text="Enabled" AutoPostBack="true" OnCheckedChanged="MethodEnableChanged" />
            <asp:Button ID="btnConfigureGoogle" runat="server" Text="Configure" CommandArgument="Google Authenticator" OnClick="ConfigureMethod_Click" /></p>
        <div id="panelGoogle" runat="server" class="mo-method-panel">
            <p>Scan the QR code with Google Authenticator, or enter the key by hand, then enter the code it shows.</p>
            <p><asp:Image ID="imgGoogleQr" runat="server" Visible="false" AlternateText="QR code" /></p>
            <asp:Literal ID="litGoogleManualKey" runat="server" />
            <p><asp:Label runat="server" AssociatedControlID="txtGoogleCode" Text="Passcode" /><br />
                <asp:TextBox ID="txtGoogleCode" runat="server" autocomplete="off" /></p>
            <p><asp:Button ID="btnVerifyGoogle" runat="server" Text="Verify" CommandArgument="Google Authenticator" OnClick="ValidateAdminTotp_Click" />
                <asp:Button ID="btnCloseGoogle" runat="server" Text="Close" OnClick="CloseMethodPanel_Click" /></p>
        </div>
    </div>
    <div id="rowMicrosoft" runat="server" class="mo-method-row">
        <h2>Microsoft Authenticator</h2>
        <asp:Panel ID="pnlMicrosoftConfigured" runat="server" Visible="false"><p>Configured</p></asp:Panel>
        <p><asp:CheckBox ID="chkEnableMicrosoft" runat="server" Text="Enabled" AutoPostBack="true" OnCheckedChanged="MethodEnableChanged" />
            <asp:Button ID="btnConfigureMicrosoft" runat="server" Text="Configure" CommandArgument="Microsoft Authenticator" OnClick="ConfigureMethod_Click" /></p>
        <div id="panelMicrosoft" runat="server" class="mo-method-panel">
            <p>Scan the QR code with Microsoft Authenticator, or enter the key by hand, then enter the code it shows.</p>
            <p><asp:Image ID="imgMicrosoftQr" runat="server" Visible="false" AlternateText="QR code" /></p>
            <asp:Literal ID="litMicrosoftManualKey" runat="server" />
            <p><asp:Label runat="server" AssociatedControlID="txtMicrosoftCode" Text="Passcode" /><br />
                <asp:TextBox ID="txtMicrosoftCode" runat="server" autocomplete="off" /></p>
            <p><asp:Button ID="btnVerifyMicrosoft" runat="server" Text="Verify" CommandArgument="Microsoft Authenticator" OnClick="ValidateAdminTotp_Click" />
                <asp:Button ID="btnCloseMicrosoft" runat="server" Text="Close" OnClick="CloseMethodPanel_Click" /></p>
        </div>
    </div>
</asp:Content>
