using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galviren.Devices.PayOnepos.Models
{
    /// <summary>
    /// StringEnumConverter writes the member name, so renaming a member changes the operation code
    /// sent to the terminal.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    internal enum Operation
    {
        /// <summary>
        /// Card purchase
        /// </summary>
        [JsonProperty("CP")]
        CP,

        /// <summary>
        /// Card credit
        /// </summary>
        [JsonProperty("CC")]
        CC,

        /// <summary>
        /// Card reservation
        /// </summary>
        [JsonProperty("CR")]
        CR,

        /// <summary>
        /// Card purchase through Payment gateway ( EDG 2.0 )
        /// Not used
        /// </summary>
        [JsonProperty("CT")]
        CT,

        /// <summary>
        /// Card purchase with Cash back
        /// </summary>
        [JsonProperty("CS")]
        CS,

        /// <summary>
        /// Cancel transaction
        /// </summary>
        [JsonProperty("CA")]
        CA,

        /// <summary>
        /// Transaction confirm ( closing )
        /// </summary>
        [JsonProperty("CF")]
        CF,
        /// <summary>
        /// Returns a detailed transaction information by its ID.
        /// </summary>
        [JsonProperty("CI")]
        CI,

        /// <summary>
        /// Terminal check. Checks terminal availabilty for specific terminal ID
        /// </summary>
        [JsonProperty("CU")]
        CU,

        /// <summary>
        /// Terminal day-end report
        /// </summary>
        [JsonProperty("CL")]
        CL,

        /// <summary>
        /// The payment application shall activate terminal management service (TMS). TMS checks need of cunfiguration update and installation of downloaded packages.
        /// </summary>
        [JsonProperty("CM")]
        CM,

        /// <summary>
        /// New download command for terminal
        /// </summary>
        [JsonProperty("TG")]
        TG,

        /// <summary>
        /// Subtotals of the day ( X report )
        /// </summary>
        [JsonProperty("TS")]
        TS,

        /// <summary>
        /// Day closure ( Z report )
        /// </summary>
        [JsonProperty("ZP")]
        ZP,
    }
}
