using System;
using System.Web;
using System.Web.Mvc;
using System.Threading;
using Web911.Core.Models;
using Web911.Core.Data;
using ValleVex;
using ValleVex.Web;
using Web911.WebApp.Models;
using System.Threading.Tasks;

namespace Web911.WebApp.Controllers
{
	/// <summary>
	/// Registration runs in two halves. ServerRegistrationAsync starts the data client on a worker
	/// task, and ServerRegistrationCompleted runs once the outstanding operation count falls back
	/// to zero.
	/// </summary>
	public class AsyncServerRegistrationController : AsyncController
	{
		/// <summary>
		/// Shared by all requests and changed only through Interlocked. It goes up when a channel
		/// open completes and down in the completed action.
		/// </summary>
		private static long threadCount = 0;
        private static string m_clientID;

        public static string ClientID
        {
            get { return m_clientID; }
            set { m_clientID = value; }
        }



		//
		// GET: /AsyncServerRegistration/

		public ActionResult Index()
		{
			return View();
		}

		// GET /AsyncServerRegisration/ServerRegistration/?clientID
		[SessionExpire]
		[NoAsyncTimeout]
		public void ServerRegistrationAsync(string clientID, string sessionID, string returnUrl = null)
		{
			Logging.LogDebugMessage("CLIENT {0} - ServerRegistrationAsync called.", clientID);
			Logging.LogDebugMessage("CLIENT {0} - Started new worker thread for channel open.", clientID);

			// Both IDs are needed to start the data client. Without them the request is redirected
			// to login and ended before any async operation is registered.
			if (String.IsNullOrEmpty(sessionID) || String.IsNullOrEmpty(clientID))
			{
				HttpContext.Response.Redirect("/Account/Login/true", false);
				HttpContext.ApplicationInstance.CompleteRequest();
				return;
			}

			// Cancel any subscription still held by a previous session of this client
			String oldSessionId = Singleton<Repository>.Instance.GetSessionID(clientID, sessionID);
			if (!string.IsNullOrEmpty(oldSessionId))
			{
				AsyncEventController.CancelSubscription(clientID, oldSessionId);
			}

			// First set a flag that we have an async operation to perform
			AsyncManager.OutstandingOperations.Increment();

			// Open the data client on a worker task; the callback sets the parameters on the
			// AsyncManager and signals that we are done
			Task.Factory.StartNew(() =>
				StartDataClient(clientID, sessionID, openComplete =>
				{
					Logging.LogDebugMessage("Server reg inc Thread count = {0}", Interlocked.Increment(ref threadCount));
					AsyncManager.Parameters["connected"] = openComplete.connected;
					AsyncManager.Parameters["clientID"] = clientID;
					AsyncManager.Parameters["message"] = openComplete.message;
					AsyncManager.Parameters["returnUrl"] = returnUrl;
					// This must stay last. Reaching zero starts ServerRegistrationCompleted, which
					// reads the parameters set above.
					AsyncManager.OutstandingOperations.Decrement();
				})
			);
		}

		public void StartDataClient(string clientID, string sessionID, Action<OpenComplete> channelOpenCallback)
		{
			OpenComplete newChannelOpenStatus = Singleton<Repository>.Instance.StartDataClient(clientID, sessionID);
			// The callback runs on the worker task's thread, not the request thread.
			channelOpenCallback(newChannelOpenStatus);
		}

		// this method is called after the asynchronous operation has signaled completion. The values
		// placed in AsyncManager.Parameters are passed to this action method
		public ActionResult ServerRegistrationCompleted(bool connected, string clientID, string message, string returnUrl)
		{
			// Mono runs this on the thread that signalled completion, without the request's
			// context, and views are found only with it.
			System.Web.HttpContext.Current = HttpContext.ApplicationInstance.Context;
			Logging.LogDebugMessage("Server reg dec Thread count = {0}", Interlocked.Decrement(ref threadCount));
			if (connected)
			{
				// Only a local return URL is followed. Anything else lands on the alarm summary.
				if (Url.IsLocalUrl(returnUrl))
				{
					return Redirect(returnUrl);
				}
				return RedirectToAction("Summary", "Alarm", new {clientID = clientID});
			}

			var newChannelOpenStatus = new ServerRegistrationModel
			{
				ClientID = clientID,
				Connected = connected,
				Message = message
			};
			// A failed registration renders this view with the status message instead of
			// redirecting.
			ViewBag.IsLogin = true;
			return View(newChannelOpenStatus);
		}
	}
}
