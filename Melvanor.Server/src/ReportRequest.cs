/*
 * Tracks one pending report request for a client address and starts a 30-second timer when
 * constructed. When the timer fires with no item marked received, one error message goes to the
 * address, chosen by the first flag set among bad item, bad report and bad license, else a
 * no-response message. The request then removes itself from ReportRequestManager.Singleton and
 * disposes its timer.
 */
using System;
using Melvanor.Common;

namespace Melvanor.Server
{
    public class ReportRequest : IDisposable
    {
        /// <summary>
        /// In seconds; the timer gets milliseconds, so 30 becomes 30000.
        /// </summary>
        private const double REPORT_REQUEST_TIMEOUT = 30;

        public string Address { get; private set; }
        public int ReportNumber { get; private set; }
        public int ReportItem { get; private set; }

        public bool IsAnItemReceived { get; set; }
        public bool IsABadItemReceived { get; set; }
        public bool IsBadReport { get; set; }
        public bool IsBadLicense { get; set; }

        System.Timers.Timer _timer = new System.Timers.Timer(TimeSpan.FromSeconds(REPORT_REQUEST_TIMEOUT).TotalMilliseconds);

        /// <summary>
        /// reportItem defaults to -1 when only a report number is wanted.
        /// </summary>
        public ReportRequest(string address, int reportNumber, int reportItem = -1)
        {
            ReportItem = reportItem;
            ReportNumber = reportNumber;
            Address = address;
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerElapsed);
            _timer.Start();
        }

        /// <summary>
        /// Flag order sets precedence: a bad item outranks a bad report, which outranks a bad
        /// license.
        /// </summary>
        void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!IsAnItemReceived)
            {
                if (IsABadItemReceived)
                {
                    SasamatService.SendErrorMessage(Address, "-1", errorType.Error, "Bad 411 Report Item Requested:" + ReportItem);
                }
                else if (IsBadReport)
                {
                    SasamatService.SendErrorMessage(Address, "-1", errorType.Error, "Bad 411 Report Number Requested:" + ReportNumber);
                }
                else if (IsBadLicense)
                {
                    SasamatService.SendErrorMessage(Address, "-1", errorType.Error, "411 Request Rejected per license");
                }
                else
                {
                    SasamatService.SendErrorMessage(Address, "-1", errorType.Error, "No response received for report request");
                }
            }          
            // Runs whether or not an item arrived; disposing stops the auto-resetting timer from
            // firing again.
            ReportRequestManager.Singleton.RemoveRequest(this);
            this.Dispose();
        }

        public void MarkReceived()
        {
            this.IsAnItemReceived = true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call finds the timer null and does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        #endregion


    }
}
