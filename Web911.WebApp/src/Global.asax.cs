/*
 * Sets up the web application once at start-up. It reads logging and timeout settings from
 * web.config, then registers the global error filter, the URL routes and the script and style
 * bundles. Last, it initializes the shared Repository with the application's root path. The stored
 * timeouts size each new session in Session_Start, and controllers read them through
 * getSessionTimeout to pass to their views.
 */
using System;
using System.Web.Mvc;
using System.Web.Routing;
using ValleVex;
using log4net;
using System.Web;
using System.Web.Security;
using System.Reflection;
using System.Web.Configuration;
using Web911.Core.Data;
using ValleVex.Web.Optimization;
using System.Web.Optimization;
using System.Net.Http.Formatting;

namespace Web911.WebApp
{
	// Note: For instructions on enabling IIS6 or IIS7 classic mode, 
	// visit http://go.microsoft.com/?LinkId=9394801

	public class MvcApplication : System.Web.HttpApplication
	{
		/// <summary>
		/// The logger is named after the declaring type, MvcApplication.
		/// </summary>
		private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Both timeouts stay 0 until Application_Start reads them from configuration.
		/// </summary>
		private static int m_autoSessionTimeout = 0;
		private static int m_longSessionTimeout = 0;

		/// <summary>
		/// Application_Start replaces the 1500 default. A missing setting turns it into 0, because
		/// Convert.ToInt32 of null returns 0.
		/// </summary>
		public static int MaxEventSubscriptionTimeout = 1500;

		public static int AutoSessionTimeout
		{ 
			get 
			{ 
				return m_autoSessionTimeout; 
			} 
		}

		public static int LongSessionTimeout
		{ 
			get 
			{ 
				return m_longSessionTimeout; 
			} 
		}

		public static void RegisterGlobalFilters(GlobalFilterCollection filters)
		{
			filters.Add(new HandleErrorAttribute());
		}

		/// <summary>
		/// Routes are tried in the order added and the first match wins, so a more specific pattern
		/// must come before the general one that would also match it.
		/// </summary>
		public static void RegisterRoutes(RouteCollection routes)
		{
			routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

			routes.MapRoute(
				"Registration",
				"ServerRegistration/{action}/{clientid}",
				new { controller = "ServerRegistration", action = "ServerRegistration", clientid = "" }
			);

			// Only controller, action and reportNum have defaults, so eventType, clientID and
			// sessionID must all be present for this route to match.
			routes.MapRoute(
				"AsyncEvents",
				"{controller}/{action}/{eventType}/{clientID}/{sessionID}/{reportNum}",
				new { controller = "AsyncEvent", action = "Event", reportNum = UrlParameter.Optional }
			);
			((Route)routes["AsyncEvents"]).RouteHandler = new SessionlessRouteHandler();

			// This route matches "Account", "Account/Login" and "Account/Login/false". The last
			// one gives relog=false and clientid="".
			routes.MapRoute(
				"Relog",
				"Account/{action}/{relog}/{clientid}",
				new { controller = "Account", action = "Login", relog = true, clientid = "" }
			);

			routes.MapRoute(
				"Report",
				"Report/Reports/{reportname}",
				new { controller = "Report", action = "Reports" }
			);

			routes.MapRoute(
				"ReportNumber",
				"Report/Index/{ReportNumber}",
				new { controller = "Report", action = "Index" }
			);

			// This route needs five segments. "Alarm/Ack/7/1234" has only four, so it falls
			// through to the Ack route below.
			routes.MapRoute(
				"AckAlarm",
				"{controller}/{action}/{id}/{ackcode}/{clientID}",
				new { controller = "Alarm", action = "Acknowledge" }
			);

			routes.MapRoute(
				"Ack",
                "Alarm/Ack/{id}/{ackcode}",
				new { controller = "Alarm", action = "Ack" }
			);

			routes.MapRoute(
				"Default",
				"{controller}/{action}/{id}",
				new { controller = "Home", action = "Index", id = UrlParameter.Optional }
			);
		}

		protected void InitializeBundles()
		{
			var css = new CssBundle("~/Content/css");
			css.AddFiles ("~/Content/bootstrap.css",
				"~/Content/site.css");
			
			BundleTable.Bundles.Add(css);

			var js = new JsBundle("~/Scripts/js");
			js.AddFiles ("~/Scripts/jquery-1.7.2.js",
				"~/Scripts/bootstrap.js",
				"~/Scripts/Helpers.js",
				"~/Scripts/LayoutHelpers.js",
				"~/Scripts/ModalAckHelper.js");
			
			BundleTable.Bundles.Add(js);
		}

		/// <summary>
		/// Session.Timeout is in minutes. For example, a LongSessionTimeout of 30 gives sessions of
		/// 60 minutes.
		/// </summary>
		private void Session_Start(Object sender, EventArgs e)
		{
			//Session should be set to longer of logged in (auto timeout) or LOA (long sessio timeout)
			Session.Timeout = m_longSessionTimeout * 2;
		}
		private void Session_End(Object sender, EventArgs e)
		{
		}

		protected void Application_Start()
		{
			// log4net is configured first so that the start-up message below can be written.
			log4net.Config.XmlConfigurator.Configure();
			bool loggingEnabled = Convert.ToBoolean(WebConfigurationManager.AppSettings["LoggingEnabled"]);
			Logging.LoggingEnabled = loggingEnabled;

			if (loggingEnabled)
			{
				m_log.InfoFormat("Application_Start called for WebApp");
			}

			// A setting that is not a number makes Convert.ToInt32 throw, which stops start-up.
			MaxEventSubscriptionTimeout = Convert.ToInt32(WebConfigurationManager.AppSettings["MaxAlarmSubscriptionTimeout"]);
			m_autoSessionTimeout = Convert.ToInt32(WebConfigurationManager.AppSettings["SessionTimeout"]);
			m_longSessionTimeout = Convert.ToInt32(WebConfigurationManager.AppSettings["LongSessionTimeout"]);
			
			AreaRegistration.RegisterAllAreas();

			RegisterGlobalFilters(GlobalFilters.Filters);
			RegisterRoutes(RouteTable.Routes);
			InitializeBundles();

			MediaTypeFormatter.SkipStreamLimitChecks = true;

			// The Repository is initialized after routes and bundles are registered, using the
			// application's physical root path.
			Singleton<Repository>.Instance.Initialize(HttpRuntime.AppDomainAppPath);
		}

		/// <summary>
		/// For example, a cookie with value "NO" gives LongSessionTimeout, while a missing cookie
		/// or the value "YES" gives AutoSessionTimeout.
		/// </summary>
		public static int getSessionTimeout(HttpCookie loa)
		{
			if (loa != null && loa.Value != "YES")
				return LongSessionTimeout;
			else
				return AutoSessionTimeout;
		}
	}

}
