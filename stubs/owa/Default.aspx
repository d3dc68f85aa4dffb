<%@ Page Language="C#" %>
<%-- Stand-in for Outlook on the web: a placeholder page that shows who is signed in. Its "Sign in"
     link makes a browser ask for Basic credentials (DOMAIN\name) for the sign-in stand-in. --%>
<%
  if (!User.Identity.IsAuthenticated && Request.QueryString["signin"] != null)
  {
    Response.StatusCode = 401;
    Response.AddHeader("WWW-Authenticate", "Basic realm=\"owa\"");
  }
%>
<!DOCTYPE html>
<html>
<head><title>Outlook on the web (stand-in)</title></head>
<body>
  <h1>Outlook on the web (stand-in)</h1>
  <p>Signed in as: <%= HttpUtility.HtmlEncode(User.Identity.IsAuthenticated ? User.Identity.Name : "(anonymous)") %></p>
  <p><a href="/owa/?signin=1">Sign in</a> | <a href="/owa/logoff.owa">Sign out</a></p>
</body>
</html>
