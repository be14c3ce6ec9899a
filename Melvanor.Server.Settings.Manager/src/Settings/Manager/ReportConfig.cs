/*
 * Holds report entries, each a name and number pair, in an observable list that also records which
 * entry is selected.
 */
using System.Collections.ObjectModel;

namespace Melvanor.Server.Settings.Manager
{
    public class Report
    {
        private string reportName;
        private int reportNumber;

        public string ReportName
        {
            get { return reportName; }
            set { reportName = value; }
        }

        public int ReportNumber
        {
            get { return reportNumber; }
            set { reportNumber = value; }
        }
    }

    public class ReportConfigListData : ObservableCollection<Report>
    {
        private Report selectedReport;

        public ReportConfigListData() : base()
        {

        }

        /// <summary>
        /// Only stored and returned. Assigning it raises no change notification, and nothing checks
        /// that the value is an item in the collection.
        /// </summary>
        public Report SelectedReport
        {
            get { return selectedReport; }
            set { selectedReport = value; }
        }
    }
}
