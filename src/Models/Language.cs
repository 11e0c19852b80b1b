/*
 * Lists the display languages that a request may ask for and that a config reply may report. The
 * string enum converter writes and reads each member by its two-letter code rather than by its
 * number. Each member is also tied to a resource key in PayOneposResources for its localized name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Galviren.Devices.PayOnepos.Models
{
    /// <summary>
    /// Member order sets the underlying numbers 0 to 5, which JSON output does not use because of
    /// the converter.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Language
    {
        /// <summary>
        /// Slovensky 
        /// </summary>
        [EnumMember(Value = "sk"), LocalizedDescription("PayLanguageSk", typeof(Properties.PayOneposResources))]
        sk,

        /// <summary>
        /// Ceske
        /// </summary>
        [EnumMember(Value = "cz"), LocalizedDescription("PayLanguageCz", typeof(Properties.PayOneposResources))]
        cz,

        /// <summary>
        /// Nemecky
        /// </summary>
        [EnumMember(Value = "de"), LocalizedDescription("PayLanguageDe", typeof(Properties.PayOneposResources))]
        de,

        /// <summary>
        /// Rumunsky
        /// </summary>
        [EnumMember(Value = "ro"), LocalizedDescription("PayLanguageRo", typeof(Properties.PayOneposResources))]
        ro,

        /// <summary>
        /// Anglicky 
        /// </summary>
        [EnumMember(Value = "en"), LocalizedDescription("PayLanguageEn", typeof(Properties.PayOneposResources))]
        en,

        /// <summary>
        /// Polsky
        /// </summary>
        [EnumMember(Value = "pl"), LocalizedDescription("PayLanguagePl", typeof(Properties.PayOneposResources))]
        pl,
    }
}
