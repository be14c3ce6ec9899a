/*
 * Answers the default route by rendering the account login view directly, with the login flag set
 * and the session timeout chosen from the cookie.
 */
using System.Web.Mvc;
using System.Web.Security;
using ValleVex;
using ValleVex.Web;
using Web911.Core.Data;

namespace Web911.WebApp.Controllers
{
	public class HomeController : Controller
	{
		public ActionResult Index()
		{ 
			ViewBag.IsLogin = true;
            ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
			Logging.LogInfoMessage("New user logging in.");
			return View("~/Views/Account/Login.cshtml");
		}

	}
}
