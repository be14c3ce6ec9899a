/*
 * Keeps report settings loaded from the database, plus an in-memory set of reports where each
 * report number owns a list of items. ParseMelvanorReport turns a JSON message into an item,
 * stores it through AddOrUpdate, and returns a separate Report copy for the caller. GetNewReports
 * hands back the items flagged new since its last call, clears those flags, and fills numbering
 * gaps with empty items. ReportConfigItems is assigned only in FindReportConfigs, so that method
 * must run before GetConfig. The shared lists have no locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Web911.Core.Models;
using Web911.Core.Database;
using Newtonsoft.Json;

namespace Web911.Core.Data
{
    public class ReportRepository
    {
        private int currentReportNumber;

        public int CurrentReportNumber
        {
            get { return currentReportNumber; }
            set { currentReportNumber = value; }
        }
        /// <summary>
        /// AddOrUpdate checks for an existing report number before adding a list and re-sorts after
        /// each addition. So while additions go through it, each report number appears once and the
        /// lists stay in ascending order.
        /// </summary>
        public List<ReportItemList> Reports;

        /// <summary>
        /// Stays null until FindReportConfigs runs. After that, entry 0 is always the placeholder
        /// with ReportNumber -1.
        /// </summary>
        public List<ReportConfigItem> ReportConfigItems;
        //
        // Constructor
        //
        public ReportRepository()
        {
            currentReportNumber = 0;
            Reports = new List<ReportItemList>();
        }

        public ReportConfigItem GetConfig(string name)
        {
            // Matches ReportName ignoring case under the invariant culture and returns the first
            // hit, or null when nothing matches. The placeholder row takes part in the search like
            // any other entry.
            return ReportConfigItems.Find(match => match.ReportName.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        public List<ReportConfigItem> FindReportConfigs()
        {
            // Initialize has to come before the query because it is what reads the connection
            // string.
            DatabaseHelpers dbHelpers = new DatabaseHelpers();
            dbHelpers.Initialize();

            // Report Config Items
            ReportConfigItems = dbHelpers.GetReportConfigList();
            ReportConfigItem newItem = new ReportConfigItem();
            // The label depends on the row count taken before the insert. Three database rows give
            // "(select a report)" and four entries in all. No rows give "(no reports configured)"
            // as the only entry.
            newItem.ReportName = (ReportConfigItems.Count > 0) ? "(select a report)" : "(no reports configured)";
            newItem.ReportNumber = -1;
            ReportConfigItems.Insert(0, newItem);

            return ReportConfigItems;
        }

        public Report ParseMelvanorReport(string message)
        {
            // Parse using Json
            ReportItem reportItem = new ReportItem();

            JsonSerializer ser = new JsonSerializer();
            JsonTextReader rdr = new JsonTextReader(new System.IO.StringReader(message));
            // Json.NET maps the message onto MelvanorReport's reportNumber, itemNumber, itemCount
            // and body members. Malformed JSON throws from Deserialize, and nothing in this method
            // catches it.
            var jsonMessage = ser.Deserialize<MelvanorReport>(rdr);

            // Insert or update the items into the report list
            int repNum = jsonMessage.reportNumber;

            reportItem.ItemNumber = jsonMessage.itemNumber;
            reportItem.ItemCount = jsonMessage.itemCount;
            reportItem.Body = jsonMessage.body;
            // The flag is what makes the next GetNewReports call return this item.
            reportItem.IsNewReportItem = true;

            // The stored object is reportItem itself. The Report built below is a separate object
            // holding copies of its values.
            AddOrUpdate(repNum, reportItem);

            // Also create a Report message for client use
            Report report = new Report();
            report.ReportNumber = repNum;
            report.ItemCount = reportItem.ItemCount;
            report.ItemNumber = reportItem.ItemNumber;
            report.Body = reportItem.Body;

            return report;
        }

        /// <summary>
        /// Finds the list for reportNumber and creates it when missing. Otherwise it replaces the
        /// item with the same ItemNumber or appends the item, so the last write for an item number
        /// wins. Items inside a list are not kept sorted; only the outer list is.
        /// </summary>
        public void AddOrUpdate(int reportNumber, ReportItem reportItem)
        {
            // Find the report list reportnumber
            int itemIndex = Reports.FindIndex(rep => rep.ReportNumber == reportNumber);

            if (itemIndex == -1)
            {
                // Add a new report item list
                ReportItemList itemList = new ReportItemList();
                itemList.ReportNumber = reportNumber;
                itemList.ReportItems = new List<ReportItem>();
                itemList.ReportItems.Add(reportItem);

                Reports.Add(itemList);
                // Sorts with CompareReports. For example, adding report 5 and then report 2 leaves
                // the order 2, 5.
                Reports.Sort(CompareReports);
            }
            else
            {
                // Look for report item in the list.
                var ri = Reports[itemIndex].ReportItems;
                int index = ri.FindIndex(item => item.ItemNumber.Equals(reportItem.ItemNumber));

                if (index == -1)
                {
                    Reports[itemIndex].ReportItems.Add(reportItem);
                }
                else
                {
                    // The replacement drops the old object entirely, including its IsNewReportItem
                    // flag. The new item keeps whatever flag the caller set.
                    Reports[itemIndex].ReportItems[index] = reportItem;
                }
            }
        }

        //
        // CompareReportItems
        //
        private int CompareReportItems(ReportItem x, ReportItem y)
        {
            return x.ItemNumber.CompareTo(y.ItemNumber);
        }

        //
        // CompareReports
        //
        private int CompareReports(ReportItemList x, ReportItemList y)
        {
            return x.ReportNumber.CompareTo(y.ReportNumber);
        }

        public List<ReportItem> GetReport(int reportNum)
        { 
            // Returns the stored list itself, not a copy, so a caller that changes it changes the
            // repository.
            ReportItemList repItemList = Reports.Find(rep => rep.ReportNumber == reportNum);

            if (repItemList != null)
            {
                // Report Exists - return it.
                return repItemList.ReportItems;
            }

            // An unknown report number gives an empty list rather than null.
            return new List<ReportItem>();      // Return an empty list
        }

        public ReportItem GetReportItem(int reportNum, int itemNum)
        {
            int index = Reports.FindIndex(match => match.ReportNumber == reportNum);
            if (index >= 0)
            {
                // Returns null both when the report is missing and when it exists without that
                // item number.
                return Reports[index].ReportItems.Find(match => match.ItemNumber == itemNum);
            }

            return null;
        }

        public List<ReportItem> GetNewReports(int reportNum)
        {
            int index = Reports.FindIndex(match => match.ReportNumber == reportNum);
            if (index >= 0)
            {
                // Build a reports list of reports.  We will remove the "IsNewReportItem' flag while we traverse the list
                int countReportItemsExpected = 0;
                // FindAll runs the lambda on every item, so every flag is cleared while only the
                // previously flagged items are returned. countReportItemsExpected ends up as the
                // ItemCount of the last item in stored order, whether or not that item was new.
                var reportItems = Reports[index].ReportItems.FindAll(match =>
                     {
                         var val = match.IsNewReportItem;
                         match.IsNewReportItem = false;
                         countReportItemsExpected = match.ItemCount;
                         return val;
                     });

                // Pads the sorted list to numbers 1..count. With a count of 4 and new items 1 and
                // 3: x=1 sees 3≠2 and inserts 2; x=2 finds 3; x=3 is past the end, so 4 is
                // appended. The result is 1,2,3,4.
                if (reportItems.Count > 0)
                {
                    // Sort the list by item number
                    reportItems.Sort(CompareReportItems);

                    // Insert dummy report items to make up a complete list
                    for (int x = 0; x < countReportItemsExpected; x++)
                    {
                        if (x < reportItems.Count)
                        {
                            // Inserting at x shifts the mismatched item right, so the next pass
                            // checks it against x+2. The placeholders are flagged new but are
                            // never stored in Reports.
                            if (reportItems[x].ItemNumber != x + 1)
                            {
                                // Insert the missing item
                                reportItems.Insert(x, new ReportItem { Body = String.Empty, IsNewReportItem = true, ItemNumber = x + 1, ItemCount = countReportItemsExpected });
                            }
                        }
                        else
                        {
                            // Add to the end
                            reportItems.Insert(x, new ReportItem { Body = String.Empty, IsNewReportItem = true, ItemNumber = x + 1, ItemCount = countReportItemsExpected });
                        }
                    }

                    return reportItems;
                }
            }

            // Null covers both an unknown report and a report with nothing new, unlike GetReport's
            // empty list.
            return null;
        }

        public void ClearReportList(int reportNum)
        {
            int index = Reports.FindIndex(match => match.ReportNumber == reportNum);
            if (index != -1)
            {
                // Only the items are removed. The report number keeps its entry, and later
                // additions append to that same list.
                Reports[index].ReportItems.Clear();
            }
        }

        public void ClearReportList()
        {
            Reports.Clear();
        }
    }
}
