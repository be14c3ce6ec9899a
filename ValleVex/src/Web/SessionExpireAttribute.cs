using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace ValleVex.Web
{
    /// <summary>
    /// Sends requests from a fresh session with no ClientID to Account/LogOff with relog=true.
    /// </summary>
    public class SessionExpireAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            HttpContext ctx = HttpContext.Current;

            // check if session is supported
            if (ctx.Session != null)
            {
                // ClientID must be stored as a string; another type throws InvalidCastException.
                string clientID = (string)filterContext.HttpContext.Session["ClientID"];
                // check if a new session id was generated
                if (ctx.Session.IsNewSession && string.IsNullOrEmpty(clientID))
                {
                    // If it is a brand new session then redirect to log off and ask for a new login
                    filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary { { "controller", "Account" }, { "action", "LogOff" }, {"relog", "true"} });
                    // Setting Result short-circuits the action, so base is skipped.
                    return;
                }
            }

            base.OnActionExecuting(filterContext);
        }
    }
}
