/*
 * Serves the alarm pages for the client whose ID is stored in Session["ClientID"]. Summary lists
 * all of that client's alarms, Details and Acknowledge return partial views for one alarm, Ack
 * passes a typed code to the repository, and RequestAllAlarms asks for a refresh and then shows
 * Summary again. Every action finds its AlarmRepository in
 * Singleton<Repository>.Instance.AlarmRepositories, keyed by that session value. A static isLogin
 * flag is shared by all requests and is read and cleared by Summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Web911.Core.Data;
using Web911.Core.Models;
using Web911.WebApp.Models;
using ValleVex;
using ValleVex.Web;

namespace Web911.WebApp.Controllers
{
	[SessionExpire] 
	public class AlarmController : Controller
	{
		///
		/// GET: /Alarm/
		///
		private static bool isLogin = false;

		/// <summary>
		/// NoStore with zero duration keeps browsers and proxies from caching the list, so each
		/// visit reads the repository again.
		/// </summary>
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public ActionResult Summary()
		{
			Logging.LogDebugMessage("WebApp Alarm summary called");

			// Construct a new AlarmSummary based on the alarms in the repositories that correspond
			// to the user's ID
			String clientID = (String)Session["ClientID"];

			// With no client ID the repository cannot be found, so the user goes back to login;
			// the Relog route binds "false" to relog.
			if (String.IsNullOrEmpty(clientID))
			{
				return Redirect("~/Account/Login/false");
			}

			AlarmRepository repository = Singleton<Repository>.Instance.AlarmRepositories[clientID];

			// Be extra safe about repository existence
			var alarms = (repository != null) ? repository.GetAllAlarms() : new List<AlarmModel>();

			// place the routing data in the view bag for AJAX calls.
			ViewBag.ClientID = clientID;
			ViewBag.SessionID = Session.SessionID;
			// The flag is copied to the view before it is cleared, so only the first Summary after
			// it is set sees true. Because it is static, the reset also affects every other user.
			ViewBag.IsLogin = isLogin;
			// Session["LOAKey"] holds the cookie's name, and getSessionTimeout picks the long or
			// auto timeout from that cookie's value.
			ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));

			if (isLogin)
			{
				isLogin = false;
			}

			return View(alarms);
		}

		public ActionResult Details(String id)
		{
			Logging.LogDebugMessage("WebApp Alarm details called with id: {0}", id);

			String clientID = (String)Session["ClientID"];
			AlarmRepository repository = Singleton<Repository>.Instance.AlarmRepositories[clientID];
			AlarmModel alarm = repository.Find(id);
			return PartialView(alarm);
		}

		/// <summary>
		/// The acknowledge form is shown with an empty AckCode, and the AcknowledgeModel attributes
		/// validate it on post.
		/// </summary>
		[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public ActionResult Acknowledge(String id)
		{
			Logging.LogDebugMessage("WebApp Alarm acknowledge called with id: {0}", id);

			String clientID = (String)Session["ClientID"];
			AlarmRepository repository = Singleton<Repository>.Instance.AlarmRepositories[clientID];
			AlarmModel alarm = repository.Find(id);

			// Create an acknowledge model to send the alarm to the view
			AcknowledgeModel acknowledge = new AcknowledgeModel { Alarm = new AlarmModel(alarm) };
			return PartialView(acknowledge);
		}

		/// <summary>
		/// Returns an empty response. Without a client ID nothing happens, and a rejected ID or
		/// code is only logged.
		/// </summary>
		public void Ack(String id, String ackcode)
		{
			Logging.LogDebugMessage("WebApp about to send Alarm acknowledge with id: {0}", id);

			String clientID = (String)Session["ClientID"];

			if (clientID != null)
			{
				AlarmRepository repository = Singleton<Repository>.Instance.AlarmRepositories[clientID];

				if (!repository.AcknowledgeAlarm(id, ackcode, clientID))
				{
					Logging.LogErrorMessage("Acknowledge Alarm: Invalid alarm ID - {0}", id);
				}
			}
		}
			
		public ActionResult RequestAllAlarms()
		{
			String clientID = (String)Session["ClientID"];
			Logging.LogDebugMessage("CLIENT {0}: WebApp about to request all alarms.", clientID);

			AlarmRepository repository = Singleton<Repository>.Instance.AlarmRepositories[clientID];

			repository.RequestAllAlarms(clientID);

			return RedirectToAction("Summary", "Alarm");
		}

		/// <summary>
		/// Flattens the error messages of every ModelState entry into one sequence.
		/// </summary>
		private IEnumerable<string> GetErrorsFromModelState()
		{
			return ModelState.SelectMany(x => x.Value.Errors.Select(error => error.ErrorMessage));
		}
	}
}
