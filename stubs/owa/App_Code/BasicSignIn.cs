// Stand-in for IIS Windows authentication: the user named in HTTP Basic credentials
// ("DOMAIN\name"; the password is not checked) becomes the request's signed-in user. Without
// credentials the request stays anonymous.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

public class BasicSignIn : IHttpModule
{
    public void Init(HttpApplication application)
    {
        application.AuthenticateRequest += (sender, e) =>
        {
            var context = ((HttpApplication)sender).Context;
            var header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            var name = credentials.Split(':')[0];
            context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
        };
    }

    public void Dispose()
    {
    }
}
