/*
 * Starts the MVC site: when the application starts it maps one conventional route and then points
 * Serilog's global logger at the log file and the level read from the settings.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace MIBELOR.OTX.ExAuthWS2
{
    public class MvcApplication : HttpApplication
    {
        #region Methods

        /// <summary>
        /// Registers the routes and configures logging when the application starts.
        /// </summary>
        protected void Application_Start()
        {
            // With these defaults "/" goes to Home's Index action, and "/Config" goes to Config's
            // Index action.
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });

            LoggerConfig.RegisterLogger();
        }

        #endregion Methods
    }
}
