/*
 * Describes the JSON replies read back from the payment terminal. BaseResponse holds the result,
 * transaction ID and message shared by ConfigResponse, TransactionResponse and DownloadResponse.
 * CountersResult declares its own result and transaction ID fields and holds two lists of Counter
 * records.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Galviren.Devices.PayOnepos.Models
{
    public class BaseResponse
    {     
        [JsonProperty("Result")]
        public PayResult Result { get; set; } // 0 OK

        [JsonProperty("TransactionID")]
        public string? TransactionId { get; set; } // Needed for pay cancel

        [JsonProperty("RespMessage")]
        public string? RespMessage { get; set; }
    }

    public class ConfigResponse : BaseResponse
    {
        [JsonProperty("appVersion")]
        public string? AppVersion { get; set; }

        [JsonProperty("configState")]
        public int? ConfigState { get; set; } // "0" Terminal is ready to accept an "Active" status"  !0 error

        [JsonProperty("serialNumber")]
        public string? SerialNumber { get; set; }

        [JsonProperty("partNumber")]
        public string? PartNumber { get; set; }

        [JsonProperty("mid")]
        public string? Mid { get; set; }

        [JsonProperty("tid")]
        public string? Tid { get; set; }

        /// <summary>
        /// Not nullable, so a reply without this key leaves it at 0 rather than null.
        /// </summary>
        [JsonProperty("activeCurrency")]
        public int ActiveCurrency { get; set; }

        [JsonProperty("supportedLang")]
        public string? SupportedLang { get; set; }

        /// <summary>
        /// Read through Language's string converter, so a value such as "de" becomes Language.de,
        /// and a missing key stays null.
        /// </summary>
        [JsonProperty("activeLang")]
        public Language? ActiveLang { get; set; }

        [JsonProperty("hostEnv")]
        public string? HostEnv { get; set; }
    }




    public class Counter
    {
        [JsonProperty("RecordId")]
        public string? RecordId { get; set; }

        [JsonProperty("DebitCount")]
        public int DebitCount { get; set; }

        [JsonProperty("DebitAmount")]
        public decimal DebitAmount { get; set; }

        [JsonProperty("CreditCount")]
        public int CreditCount { get; set; }

        [JsonProperty("CreditAmount")]
        public decimal CreditAmount { get; set; }
    }

    /// <summary>
    /// Does not derive from BaseResponse, so it has no RespMessage; the result and transaction ID
    /// are declared again with the same JSON keys.
    /// </summary>
    public class CountersResult
    {    
        [JsonProperty("Result")]
        public PayResult Result { get; set; } // 0 OK

        [JsonProperty("TransactionID")]
        public string? TransactionId { get; set; } // Needed for pay cancel

        [JsonProperty("MerchantReceipt")]
        public string? MerchantReceipt { get; set; }

        /// <summary>
        /// Host totals and terminal totals come as separate lists, and either is null when the
        /// reply omits it.
        /// </summary>
        [JsonProperty("hostCounters")]
        public List<Counter>? HostCounters { get; set; }

        [JsonProperty("terminalCounters")]
        public List<Counter>? TerminalCounters { get; set; }
    }

    public class DownloadResponse : BaseResponse
    {
        /// <summary>
        /// The JSON key LastTmsCheck maps to this property even though the property has a different
        /// name.
        /// </summary>
        [JsonProperty("LastTmsCheck")]
        public string? HostLastTmsCheckEnv { get; set; }
    }
}
