<%@ Page Language="C#" Async="true" MasterPageFile="~/melroNixKenticoMFAContent/Pages/moAdminLayout.Master" Inherits="melroNix.Kentico.MFA.Pages.MoOtpOverSms" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>OTP over SMS</h1>
    <asp:HiddenField ID="hidExpandedMethod" runat="server" />
    <asp:HiddenField ID="hidOtpTxnId" runat="server" />
    <div id="rowSmsOtp" runat="server" class="mo-method-row">
        <asp:Panel ID="pnlConfigured" runat="server" Visible="false"><p>Configured</p></asp:Panel>
        <p><asp:CheckBox ID="chkEnable" runat="server" Text="Enabled" AutoPostBack="true" OnCheckedChanged="MethodEnableChanged" />
            <asp:Button ID="btnConfigure" runat="server" Text="Configure" OnClick="ConfigureMethod_Click" /></p>
        <div id="panelSmsOtp" runat="server" class="mo-method-panel">
            <p><asp:Label runat="server" AssociatedControlID="txtPhone" Text="Phone number (with country code)" /><br />
                <asp:TextBox ID="txtPhone" runat="server" />
                <asp:Button ID="btnSendOtp" runat="server" Text="Send code" OnClick="SendOtp_Click" /></p>
            <asp:Panel ID="pnlOtpSent" runat="server" Visible="false"><p>A code has been sent. Enter it below.</p></asp:Panel>
            <asp:Panel ID="pnlOtpVerify" runat="server" Visible="false">
                <p><asp:Label runat="server" AssociatedControlID="txtOtpCode" Text="Code" /><br />
                    <asp:TextBox ID="txtOtpCode" runat="server" autocomplete="off" />
                    <asp:Button ID="btnVerifyOtp" runat="server" Text="Verify" OnClick="ValidateAdminOtp_Click" /></p>
            </asp:Panel>
            <p><asp:Button ID="btnClose" runat="server" Text="Close" OnClick="CloseMethodPanel_Click" /></p>
        </div>
    </div>
</asp:Content>
