using Newtonsoft.Json;

namespace Galviren.Devices.PayOnepos.Models
{
    /// <summary>
    /// Shared envelope for every request sent to the terminal; subclasses add the fields a given
    /// operation needs.
    /// </summary>
    internal class BaseRequest
    {
        [JsonProperty("Operation")]
        public Operation Operation { get; set; }

        [JsonProperty("TransactionID")]
        public string? TransactionID { get; set; } // Needed for pay cancel

        [JsonProperty("Language")]
        public Language? Language { get; set; } = null; // If language is null Onepos will choose language automaticaly
    }
}
