/*
 * Serves the report page for the client whose ClientID is stored in session, through three actions
 * that each build the same kind of ReportViewModel from that client's ReportRepository. The model
 * holds a dropdown of report configs, a report number and an empty item list. The plain GET uses
 * the repository's current report number but selects entry 0. The named-report GET and the POST
 * resolve a report number, clear that report's list in the repository, then render the Index view
 * with it selected. Every rendered page also gets ViewBag values for the client, the session ID
 * and a timeout read from the cookie whose name is held in Session["LOAKey"].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using ValleVex.Web;
using Web911.Core;
using Web911.Core.Data;
using Web911.WebApp.Models;
using Web911.Core.Models;
using ValleVex;

namespace Web911.WebApp.Controllers
{
    [SessionExpire]
    public class ReportController : Controller
    {

        /// <summary>
        /// NoStore with a zero duration keeps responses out of caches, so each request reflects the
        /// repository's state at that moment.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult Index()
        {
            Logging.LogDebugMessage("Report config called");
            string ClientID = (string)Session["ClientID"];
            // Repositories are keyed by ClientID, so report configs and lists are separate for
            // each client.
            ReportRepository repo = Singleton<Repository>.Instance.ReportRepositories[ClientID];
            List<ReportConfigItem> rConfigList = repo.FindReportConfigs();
            // Passing 0 marks an entry selected only if some config has ReportNumber 0.
            IEnumerable<SelectListItem> reportConfigItems = ToSelectList.ToSelectListReports(rConfigList, 0);
            int reportNumber = Singleton<Repository>.Instance.ReportRepositories[ClientID].CurrentReportNumber;
            ReportViewModel reportView = new ReportViewModel
                {
                    ReportNumber = reportNumber,
                    reportConfig = new ReportConfig { reportConfigItems = reportConfigItems, selectionID = 0 },
                    reportItemList = new List<ReportItem>()
            };
            ViewBag.ClientID = ClientID;
            ViewBag.SessionID = Session.SessionID;
            // The session holds only the cookie's name; the cookie itself comes from this request.
            ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string)); 
            return View(reportView);
        }

        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult Reports(string reportName)
        {
            Logging.LogDebugMessage("ReportName called");
            string ClientID = (string)Session["ClientID"];
            ReportRepository repo = Singleton<Repository>.Instance.ReportRepositories[ClientID];
            List<ReportConfigItem> rConfigList = repo.FindReportConfigs();
            // Find returns null when no report has this name; the page is then shown with none chosen.
            ReportConfigItem item = rConfigList.Find(m => m.ReportName == reportName);
            // An unknown name redirects to the GET Index, which shows the dropdown with selection
            // 0.
            if (item == null)
                return RedirectToAction("Index");
            int reportNumber = item.ReportNumber;
            // The chosen report's list is cleared before the page is shown, matching the empty
            // reportItemList in the model.
            repo.ClearReportList(item.ReportNumber);
            IEnumerable<SelectListItem> reportConfigItems = ToSelectList.ToSelectListReports(rConfigList, reportNumber);
            ReportViewModel reportView = new ReportViewModel
            {
                ReportNumber = item.ReportNumber,
                reportConfig = new ReportConfig { reportConfigItems = reportConfigItems, selectionID = reportNumber},
                reportItemList = new List<ReportItem>()
            };
            ViewBag.ClientID = ClientID;
            ViewBag.SessionID = Session.SessionID;
            ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
            // The Index view is reused, so this action renders the same page as the POST with a
            // preselected report.
            return View("Index", reportView);
        }

        [HttpPost]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult Index(int ReportNumber)
        {
            // Model state is invalid when ReportNumber cannot bind as an int, for example when it
            // is missing or is "abc".
            if (ModelState.IsValid)
            {
                Logging.LogDebugMessage("WebApp Reports called");
                string ClientID = (string)Session["ClientID"];
                ReportRepository repo = Singleton<Repository>.Instance.ReportRepositories[ClientID];
                List<ReportConfigItem> rConfigList = repo.FindReportConfigs();
                repo.ClearReportList(ReportNumber);                
                IEnumerable<SelectListItem> reportConfigItems = ToSelectList.ToSelectListReports(rConfigList, ReportNumber);
                ReportViewModel reportView = new ReportViewModel
                {
                    ReportNumber = ReportNumber,
                    reportConfig = new ReportConfig { reportConfigItems = reportConfigItems, selectionID = ReportNumber },
                    reportItemList = new List<ReportItem>()
                };
                ViewBag.ClientID = ClientID;
                ViewBag.SessionID = Session.SessionID;
                ViewBag.SessionTimeout = MvcApplication.getSessionTimeout(HttpContext.Request.Cookies.Get(Session["LOAKey"] as string));
                return View(reportView);                   
            }

            // Failed binding answers with JSON of the form {errors: [...]} instead of a page.
            return Json(new
            {
                errors = GetErrorsFromModelState()
            });

        }

        private IEnumerable<string> GetErrorsFromModelState()
        {
            // Error messages from every model-state key are flattened into one sequence, which is
            // only evaluated when the JSON is serialized.
            return ModelState.SelectMany(x => x.Value.Errors.Select(error => error.ErrorMessage));
        }

    }
}
