/*
 * Stands in for the CMS site's start-up and sign-in. On start it maps the MVC attribute routes and
 * has the provider created and registered from Web.config, as the CMS and the add-on would. A
 * request with Basic authentication for the editor in Web.config is signed in with the role
 * CmsEditors; any other request stays anonymous.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;

using BrivoTra.Episerver.AdaptiveImages.Cumulus.Example;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus.Site
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapMvcAttributeRoutes();
            ProviderSetup.Register(WebConfigurationManager.AppSettings);
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            var user = WebConfigurationManager.AppSettings["Site.EditorUsername"];
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + WebConfigurationManager.AppSettings["Site.EditorPassword"]));
            if (Request.Headers["Authorization"] == "Basic " + credentials)
                Context.User = new GenericPrincipal(new GenericIdentity(user, "Basic"), new[] { "CmsEditors" });
        }
    }
}
