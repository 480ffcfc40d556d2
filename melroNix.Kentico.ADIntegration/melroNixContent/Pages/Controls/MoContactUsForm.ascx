<%@ Control Language="C#" Inherits="melroNix.Kentico.ADIntegration.Pages.Controls.MoContactUsForm" %>
<p><asp:Label runat="server" AssociatedControlID="txtContactName" Text="Name" /><br />
    <asp:TextBox ID="txtContactName" runat="server" /></p>
<p><asp:Label runat="server" AssociatedControlID="txtContactEmail" Text="Email" /><br />
    <asp:TextBox ID="txtContactEmail" runat="server" /></p>
<p><asp:Label runat="server" AssociatedControlID="txtContactMessage" Text="Message" /><br />
    <asp:TextBox ID="txtContactMessage" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /></p>
<p><asp:Button ID="btnSubmitQuery" runat="server" Text="Send" OnClick="btnSubmitQuery_Click" /></p>
