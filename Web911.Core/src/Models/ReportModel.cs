/*
 * Plain data holders for reports: single parsed reports and items, item lists grouped under a
 * report number, and report names offered for selection.
 */
using ValleVex;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace Web911.Core.Models
{
    public class ReportModel
    {
        public ReportConfig reportConfig;
        public ReportItemList reportItemList;
    }

    /// <summary>
    /// IsNewReportItem marks an item as new alongside its position, count and body.
    /// </summary>
    public class ReportItem
    {
        public int ItemNumber;
        public int ItemCount;
        public string Body;
        public bool IsNewReportItem;
    }

    public class Report
    {
        public int ReportNumber;
        public int ItemNumber;
        public int ItemCount;
        public string Body;
    }

    public class ReportItemList
    {
        public int ReportNumber;
        public List<ReportItem> ReportItems;
    }

    /// <summary>
    /// reportConfigItems holds MVC SelectListItem entries, the type used to fill a drop-down list.
    /// </summary>
    public class ReportConfig
    {
        public int selectionID;
        public IEnumerable<SelectListItem> reportConfigItems;
    }

    public class ReportConfigItem
    {
        public int ReportNumber;
        public string ReportName;
    }

    public class ReportConfigModel
    {
        public int ReportNumber;
        public string ReportName;
    }

    /// <summary>
    /// A list of report items that also carries the number of the report they belong to.
    /// </summary>
    public class ReportModelList : List<ReportItemModel>
    {
        public int ReportNumber;
    }

    public class ReportItemModel
    {
        public int ItemNumber;
        public int ItemCount;
        public string Body;
        public string Name;
    }
}
