/*
 * Handles sign-in, sign-out and password change for the web app through ASP.NET Membership and
 * forms authentication. A successful login looks up the user's client code and stores it in
 * session state along with the user name, login time and a cookie key, then redirects to data
 * registration. Other actions read those session values back. They use the cookie key to get the
 * session timeout shown in views, and the client code with the session ID to stop the data feed at
 * logoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using Web911.WebApp.Models;
using Web911.Core.Database;
using Web911.Core.Data;
using ValleVex;

namespace Web911.WebApp.Controllers
{
    public class AccountController : Controller
    {
        //
        // GET: /Account/Login

        [AllowAnonymous]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "None")]
        public ActionResult Login(bool relog = false)
        {
            Logging.LogInfoMessage("User logging in.");
            // The cookie looked up is the one named by the session's LOAKey, which the POST login
            // sets to the client code plus "-LOAValue".
            ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
            ViewBag.LoginMessage = "";
            if (relog)
                ViewBag.LoginMessage = "Session has expired.  Please log in.";
            ViewBag.IsLogin = true;
            // Blanking these means a later LogOff finds an empty client code and skips stopping
            // any data client.
            Session["ClientID"] = "";
            Session["UserName"] = "";
            return View();
        }

        //
        // POST: /Account/Login

        [AllowAnonymous]
        [HttpPost]
        public ActionResult Login(LoginModel model, string returnUrl)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    // Any exception from here on, whether from membership validation or the
                    // database lookup, falls into the catch below and shows the configuration
                    // message instead.
                    if (Membership.ValidateUser(model.UserName, model.Password))
                    {
                        Logging.LogInfoMessage("User {0} validated.", model.UserName);
                        // The cookie is not persistent, so the forms login lasts only for the
                        // browser session.
                        FormsAuthentication.SetAuthCookie(model.UserName, false);

                        DatabaseHelpers helper = new DatabaseHelpers();
                        helper.Initialize();
                        // An empty or null client code is treated as a database failure. The form
                        // is redisplayed and no session values are stored.
                        string clientID = helper.GetUserMelvanorCode(model.UserName);
                        if (string.IsNullOrEmpty(clientID))
                        {
                            ModelState.AddModelError("", "Problem accessing the database.  Contact your administrator.");
                        }
                        else
                        {
                            Session["LoginTime"] = DateTime.Now;
                            Session["ClientID"] = clientID;
                            Session["UserName"] = model.UserName;
                            // For example, client code "C1" gives the key "C1-LOAValue", which
                            // later actions pass as a cookie name to the session timeout lookup.
                            Session["LOAKey"] = clientID + "-LOAValue";
                            // Data registration needs both the client code and this session's ID,
                            // which is also the pair LogOff uses to stop the feed. It goes on to a
                            // local returnUrl once the data client is open.
                            return RedirectToAction("ServerRegistration", "AsyncServerRegistration", 
                                new { clientID = clientID, sessionID = Session.SessionID, returnUrl = returnUrl  });
                        }
                    }
                    else
                    {
                        ModelState.AddModelError("", "The user name or password provided is incorrect.");
                    }
                }
                catch
                {
                    ModelState.AddModelError("", "Database problem.  Check your configuration.");
                }
            }

            // If we got this far, something failed, redisplay form
            ViewBag.IsLogin = true;
            // Returning the posted model keeps the entered user name in the redisplayed form along
            // with the added errors.
            return View(model);
        }

        //
        // GET: /Account/LogOff

        public ActionResult LogOff(bool relog = false)
        {
            // This is null if the session never held a client code, and empty after the GET login
            // has cleared it. In both cases nothing is stopped below.
            string clientID = Session["ClientID"] as string;

            // We need to cancel the subscription here if the current session is not the MDC session.

             FormsAuthentication.SignOut();
             if (!string.IsNullOrEmpty(clientID))
             {
                // A null result for this client and session pair is the only case in which the
                // subscription is cancelled and the data client stopped.
                string mdcSessionID = Singleton<Repository>.Instance.GetSessionID(clientID, Session.SessionID);
                if (mdcSessionID == null)
                {
                    AsyncEventController.CancelSubscription(clientID, Session.SessionID);
                    Singleton<Repository>.Instance.StopDataClient(clientID, Session.SessionID);
                }
             }
 
            Logging.LogInfoMessage("User {0} logged off.", clientID);

            // The relog flag is passed through so the login page can show the session-expired
            // message.
            return RedirectToAction("Login", "Account", new { relog = relog });
        }

        //
        // GET: /Account/ChangePassword

        public ActionResult ChangePassword()
        {
            ViewBag.ClientID = Session["ClientID"];
            ViewBag.SessionID = Session.SessionID;
            // These view values are set here and again in the POST and success actions, so every
            // password page gets the client, session and timeout data.
            ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
            return View();
        }

        //
        // POST: /Account/ChangePassword

        [HttpPost]
        public ActionResult ChangePassword(ChangePasswordModel model)
        {
            if (ModelState.IsValid)
            {
                // ChangePassword will throw an exception rather
                // than return false in certain failure scenarios.
                bool changePasswordSucceeded;
                try
                {
                    MembershipUser currentUser = Membership.GetUser(User.Identity.Name, true /* userIsOnline */);
                    // If GetUser returns null, the resulting exception is caught below and
                    // reported as a failed change, like a wrong password.
                    changePasswordSucceeded = currentUser.ChangePassword(model.OldPassword, model.NewPassword);
                }
                catch (Exception)
                {
                    changePasswordSucceeded = false;
                }

               // These are set before the success check, but a redirect discards them. They only
               // reach the view when the form is redisplayed.
               ViewBag.ClientID = Session["ClientID"];
               ViewBag.SessionID = Session.SessionID;
               ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
                
               if (changePasswordSucceeded)
                {
                    return RedirectToAction("ChangePasswordSuccess");
                }
                else
                {
                    ModelState.AddModelError("", "The current password is incorrect or the new password is invalid.");
                }
            }

            // If we got this far, something failed, redisplay form
            return View(model);
        }

        //
        // GET: /Account/ChangePasswordSuccess

        public ActionResult ChangePasswordSuccess()
        {
            ViewBag.ClientID = Session["ClientID"];
            ViewBag.SessionID = Session.SessionID;
            ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
            return View();
        }

        #region Helpers
        private IEnumerable<string> GetErrorsFromModelState()
        {
            // This flattens every entry's error messages into one sequence, including model-level
            // errors added under the empty key.
            return ModelState.SelectMany(x => x.Value.Errors.Select(error => error.ErrorMessage));
        }
        #endregion
    }
}
