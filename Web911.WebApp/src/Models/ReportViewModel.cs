/*
 * Bundles a report number with its items and configuration for a report view. The item list and
 * configuration are public fields, not properties.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Web911.Core.Models;

namespace Web911.WebApp.Models
{
    public class ReportViewModel
    {
        [Display(Name = "Report Number")]
        public int ReportNumber { get; set; }

        public List<ReportItem> reportItemList;
        public ReportConfig reportConfig;
    }
}
