/*
 * Tracks report requests sent for each client address and marks them as answers or errors come
 * back. Requests are added with a report number and an item number, where -1 stands for the whole
 * report. Responses mark every matching request as received. Error descriptions are matched
 * against fixed texts to set license, bad-report or bad-item flags on the matching requests.
 * Entries stay in the list until RemoveRequest is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvanor.Server
{
    internal class ReportRequestManager
    {
        private static readonly ReportRequestManager _instance = new ReportRequestManager();
        private readonly List<ReportRequest> _outstandingRequests = new List<ReportRequest>();

        public static ReportRequestManager Singleton
        {
            get
            {
                return _instance;
            }
        }

        private ReportRequestManager()
        {
        }

        public void InformRequestReport(string address, int reportNumber)
        {
            // An item of -1 makes the request match a response for any item of that report: (addr,
            // 5, -1) matches a response (addr, 5, 3), while (addr, 5, 2) matches only item 2.
            _outstandingRequests.Add(new ReportRequest(address, reportNumber, -1));
        }

        public void InformRequestReport(string address, int reportNumber, int itemNumber)
        {
            _outstandingRequests.Add(new ReportRequest(address, reportNumber, itemNumber));
        }

        public void InformReportResponse(string address, int reportNumber, int itemNumber)
        {
            // Every matching entry is marked, duplicates included; a response that matches nothing
            // changes nothing.
            foreach (ReportRequest request in _outstandingRequests.Where(o => o.Address == address && o.ReportNumber == reportNumber && (o.ReportItem == -1 || o.ReportItem == itemNumber)))
            {
                request.MarkReceived();
            }
        }

        public bool HandleErrorResponse(string address, string description)
        {
            // An exact text match; it flags every outstanding request from the address, whatever
            // the report.
            if (description == "411 Request Rejected per license")
            {
                foreach (ReportRequest request in _outstandingRequests.Where(o => o.Address == address))
                {
                    request.IsBadLicense = true;
                }
                return true;
            }

            // Returns true even when no number can be parsed, so the message still counts as
            // handled.
            if (description.Contains("Bad 411 Report Number Requested:"))
            {
                int erroredReport;
                if (TryGetNumberFromError(description, out erroredReport))
                {
                    foreach (ReportRequest request in _outstandingRequests.Where(o => o.ReportNumber == erroredReport && o.Address == address))
                    {
                        request.IsBadReport = true;
                    }
                }
                return true;
            }

            if (description.Contains("Bad 411 Report Item Requested:"))
            {
                int erroredItem;
                if (TryGetNumberFromError(description, out erroredItem))
                {
                    // Matches on item number and address only, not on report number.
                    foreach (ReportRequest request in _outstandingRequests.Where(o => o.ReportItem == erroredItem && o.Address == address))
                    {
                        request.IsABadItemReceived = true;
                    }
                }
                return true;
            }

            // False tells the caller the description is none of the recognised report errors.
            return false;
        }

        /// <summary>
        /// List.Remove drops only the first element equal to the item and returns false if none is
        /// found.
        /// </summary>
        public bool RemoveRequest(ReportRequest item)
        {
            return _outstandingRequests.Remove(item);
        }

        private static bool TryGetNumberFromError(string description, out int number)
        {
            try
            {
                // Parses the text after the first colon: "Bad 411 Report Number Requested: 12"
                // gives " 12", which Int32.TryParse accepts because leading whitespace is allowed,
                // yielding 12. With no colon, IndexOf returns -1, so the whole string is parsed
                // and fails, leaving number 0.
                return Int32.TryParse(description.Substring(description.IndexOf(':') + 1), out number);
            }
            catch (Exception)
            {
                number = -1;
                return false;
            }
        }
    }
}
