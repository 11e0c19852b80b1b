// Stand-in for the host program's shared data types (namespace Galviren.Models) that a payment
// driver fills and returns: the payment, the day report and the printed bill.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Galviren.Models
{
    public enum PayMode
    {
        Payment,
        Return,
        Cancel,
        GetState,
        Reservation,
    }

    /// <summary>
    /// One payment task: what the host asks for, and what the driver fills in from the terminal.
    /// </summary>
    public class PayData
    {
        public PayMode PayMode { get; set; }

        /// <summary>
        /// The host's task id.
        /// </summary>
        public string taskid { get; set; }

        /// <summary>
        /// The bank host's transaction id.
        /// </summary>
        public string uid { get; set; }

        public decimal suma { get; set; }

        public string mena { get; set; }

        public decimal tip { get; set; }

        public bool tip_zariadenie { get; set; }

        public string referencia { get; set; }

        public PayResult odpoved { get; set; }

        public bool je_odpoved { get; set; }

        public TraceEventType ErrorType { get; set; } = TraceEventType.Information;

        public int? ErrorNo { get; set; }

        public string ErrorMessage { get; set; }

        public string terminal { get; set; }

        public DateTime dat_vykonane { get; set; }

        public bool podpis_kontrola { get; set; }

        public string autorizacny_kod { get; set; }

        public string sekvencny_kod { get; set; }

        public string karta_znacka { get; set; }

        public string karta_cislo { get; set; }

        public bool pin { get; set; }

        public string text { get; set; }

        public override string ToString()
        {
            return $"{PayMode} {taskid}: {suma} {mena}, {odpoved}, uid {uid}, auth {autorizacny_kod}" + (ErrorNo == null ? string.Empty : $", error {ErrorNo} {ErrorMessage}");
        }
    }

    /// <summary>
    /// The store's name and address, printed on a bill built locally.
    /// </summary>
    public class PayDataStore
    {
        public PayDataStore(string name, string address, string city)
        {
            Name = name;
            Address = address;
            City = city;
        }

        public string Name { get; }

        public string Address { get; }

        public string City { get; }
    }

    /// <summary>
    /// A document sent to a printer, as lines of text.
    /// </summary>
    public class Bill
    {
        public string Guid { get; } = System.Guid.NewGuid().ToString();

        public string DocumentName { get; set; }

        public List<string> Lines { get; } = new List<string>();
    }

    public class Answer
    {
        public string Message { get; set; }

        public TraceEventType EventType { get; set; }

        public int ErrorLevel { get; set; }
    }

    public class DayReportInfo
    {
        public DateTime ClosedDay { get; set; }

        public bool ReportPrinted { get; set; }

        public string RerortInfoText { get; set; }

        public TraceEventType ReportInfoType { get; set; }

        public List<DayReportItem> Items { get; } = new List<DayReportItem>();
    }

    public class DayReportItem
    {
        public string RecordID { get; set; }

        public string Name { get; set; }

        public int Count { get; set; }

        public decimal Amount { get; set; }

        public bool InCome { get; set; }
    }
}
