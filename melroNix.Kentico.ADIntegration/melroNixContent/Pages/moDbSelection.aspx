<%@ Page Language="C#" MasterPageFile="~/melroNixContent/Pages/moOnboardingLayout.Master" Inherits="melroNix.Kentico.ADIntegration.Pages.MoDbSelection" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Database for <asp:Literal ID="litPluginName" runat="server" /></h1>
    <p><asp:Label runat="server" AssociatedControlID="ddlConnectionStrings" Text="Connection string (web.config)" /><br />
        <asp:DropDownList ID="ddlConnectionStrings" runat="server" /></p>
    <p><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
        <asp:Button ID="btnTest" runat="server" Text="Test connection" OnClick="btnTest_Click" Enabled="false" />
        <asp:Button ID="btnContinue" runat="server" Text="Continue" OnClick="btnContinue_Click" Enabled="false" /></p>
</asp:Content>
