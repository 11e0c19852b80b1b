/*
 * Request body for terminal operations that carry an amount or refer to an earlier transaction.
 * Control and currency are held as enums in code and sent as plain integers through paired wrapper
 * properties.
 */
using Newtonsoft.Json;

namespace Galviren.Devices.PayOnepos.Models
{
    internal class TransactionRequest : BaseRequest
    {
        #region properties

        [JsonProperty("Amount")]
        public decimal? Amount { get; set; }

        /// <summary>
        /// Sends the combined flag bits as one number: for example, PrintPaper | AskTip gives 2 +
        /// 32 = 34. Null stays null.
        /// </summary>
        [JsonProperty("Control")]
        /// <summary>
        /// Level of device control over transaction
        /// </summary>
        public int? ControlValue
        {
            get
            {
                return Control == null ? null : (int?)Control;
            }
            set
            {
                // The cast accepts any integer, so bits that have no named Control member are kept
                // as they are.
                Control = value == null ? null : (Control?)value;
            }
        }

        [JsonIgnore]
        public Control? Control { get; set; }

        [JsonProperty("InvNumber")]
        public string InvNumber { get; set; }

        /// <summary>
        /// Sends the ISO 4217 numeric code, so CurrencyCode.EUR becomes 978.
        /// </summary>
        [JsonProperty("CurrencyCode")]
        public int? CurrencyCodeValue
        {
            get
            {
                return CurrencyCode == null ? null : (int?)CurrencyCode;
            }
            set
            {
                CurrencyCode = value == null ? null : (CurrencyCode?)value;
            }
        }

        [JsonIgnore]
        /// <summary>
        /// Currency
        /// </summary>
        public CurrencyCode? CurrencyCode { get; set; }

        [JsonProperty("HostTransID")]
        public string HostTransID { get; set; }

        [JsonProperty("TerminalID")]
        public string TerminalID { get; set; }

        [JsonProperty("Last4PANnumber")]
        public string? Last4PANnumber { get; set; }

        [JsonProperty("SequenceNumber")]
        public string? SequenceNumber { get; set; }

        [JsonProperty("OriginalDate")]
        public string? OriginalDate { get; set; }

        #endregion
    }
}
