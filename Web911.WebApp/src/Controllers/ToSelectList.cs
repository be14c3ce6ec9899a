/*
 * Turns report configs into dropdown entries ordered by report name, with each number as the value
 * and the name as the text, marking the entry whose number matches the given id as selected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Web911.Core.Models;
using System.Web.Mvc;

namespace Web911.WebApp.Controllers
{
    public static class ToSelectList
    {
        public static IEnumerable<SelectListItem> ToSelectListReports(this IEnumerable<ReportConfigItem> reportConfigItems, int selectedId)
        {
            return
                from reportConfig in reportConfigItems.OrderBy(reportconfig => reportconfig.ReportName)
                select new SelectListItem
                {
                    // Example: configs B(2) and A(1) with selectedId 2 give A "1" unselected, then
                    // B "2" selected.
                    Selected = (reportConfig.ReportNumber == selectedId),
                    Text = reportConfig.ReportName,
                    Value = reportConfig.ReportNumber.ToString()
                };
        }

    }

}
