/*
 * Starts the site once per application: it sets the current site from the Example:SiteUrl app
 * setting, initializes the engine over the add-on's and the site's assemblies, saves the asset
 * root folder, hands MVC's controller building to the service locator and maps the add-on and
 * admin routes. On each request, a Basic Authorization header names the user, and a 401 response
 * gets a Basic challenge.
 */
using System.Configuration;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CymeVex.PlugIns.Episerver;
using EPiServer;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Web;

namespace Example;

/// <summary>The site's start: the host stand-in, the asset root folder, routes and the sign-in stand-in.</summary>
public class Global : HttpApplication
{
    public static InitializationEngine Engine { get; private set; }

    protected void Application_Start()
    {
        // This is set before Engine.Initialize so that modules run during it can already resolve
        // the current site.
        SiteDefinition.Current = new SiteDefinition
        {
            Id = new Guid("6c2f3b1e-0d3a-4f55-9a51-7e4a0c2d9b10"),
            SiteUrl = new Uri(ConfigurationManager.AppSettings["Example:SiteUrl"])
        };
        Engine = new InitializationEngine(typeof(CymeVexSettings).Assembly, typeof(Global).Assembly);
        Engine.Initialize();

        // The asset root folder, the first content saved, so its id is CymeVex:RootFolderId.
        ServiceLocator.Current.GetInstance<IContentRepository>().Save(new ContentFolder { Name = "CymeVex assets", ParentLink = ContentReference.EmptyReference });

        // This must follow Engine.Initialize, which sets the ServiceLocator.Current that the
        // resolver reads; controllers then get their constructor dependencies from the container.
        DependencyResolver.SetResolver(new ServiceLocatorDependencyResolver());
        // MVC route URLs may not begin with '/', so the module's resource path loses its leading
        // slash.
        var modulePath = Paths.ToResource("CymeVex.PlugIns.Episerver", "").TrimStart('/');
        RouteTable.Routes.MapRoute("CymeVex", modulePath + "{controller}/{action}", new { }, new[] { "CymeVex.PlugIns.Episerver.Controllers" });
        RouteTable.Routes.MapRoute("Admin", "admin/{action}", new { controller = "Admin" }, new[] { "Example.Controllers" });
    }

    /// <summary>Sign-in stand-in: HTTP Basic gives the user name, any password; without it the request is anonymous.</summary>
    protected void Application_AuthenticateRequest()
    {
        var header = Request.Headers["Authorization"];
        if (header != null && header.StartsWith("Basic "))
        {
            // "Basic " is six characters long; of the decoded "user:password" text, only the part
            // before the first colon is kept.
            var user = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
            Context.User = new GenericPrincipal(new GenericIdentity(user, "Basic"), new string[0]);
        }
    }

    protected void Application_EndRequest()
    {
        if (Response.StatusCode == 401) Response.AddHeader("WWW-Authenticate", "Basic realm=\"example\"");
    }

    private class ServiceLocatorDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Returning null for interfaces and abstract types lets MVC fall back to its built-in
        /// services.
        /// </summary>
        public object GetService(Type serviceType) =>
            serviceType.IsInterface || serviceType.IsAbstract ? null : ServiceLocator.Current.GetInstance(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => Enumerable.Empty<object>();
    }
}
