<%@ Page Language="C#" %>
<%-- Stand-in for Kentico CMS (not available): the site's home page. --%>
<!DOCTYPE html>
<html>
<head><title>Home</title></head>
<body>
    <h1>Home</h1>
    <% if (User.Identity.IsAuthenticated) { %>
    <p>Signed in as <strong><%: User.Identity.Name %></strong>.</p>
    <% } else { %>
    <p><a href="CMSPages/logon.aspx?ReturnUrl=%2fDefault.aspx">Sign in</a></p>
    <% } %>
</body>
</html>
