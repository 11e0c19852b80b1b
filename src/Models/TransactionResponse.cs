/*
 * Reply to a card transaction, adding card, authorization, receipt and host result fields to the
 * shared response fields. TransactionTime turns the raw timestamp string into a DateTime.
 * GetHostRcText maps the host result code to a localized message from PayOneposResources.
 * GetReasonDecline returns the terminal's own message when it has one and otherwise falls back to
 * that text.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using Tools;

namespace Galviren.Devices.PayOnepos.Models
{
    public class TransactionResponse : BaseResponse
    {
        #region propertis

        [JsonProperty("AuthCode")]
        public string? AuthCode { get; set; }

        [JsonProperty("SequenceNumber")]
        public string? SequenceNumber { get; set; }

        [JsonProperty("TerminalID")]
        public string? TerminalID { get; set; }

        [JsonProperty("HostTransID")]
        public string? HostTransID { get; set; }

        [JsonProperty("CardBrand")]
        public string? CardBrand { get; set; }

        [JsonProperty("BIN")]
        public string? Bin { get; set; }

        [JsonProperty("MaskedPAN")]
        public string? MaskedPan { get; set; } // CC bin fist 4 and last 4 numbers

        [JsonProperty("PINindicator")]
        public string? PinIndicator { get; set; }

        [JsonProperty("AID")]
        public string? Aid { get; set; }

        /// <summary>
        /// 978 EUR, 203 CZK, 985 PLN, 348 HUF
        /// </summary>
        [JsonProperty("CurrencyCode")]
        public int CurrencyCode { get; set; }

        [JsonProperty("Signature")]
        public string? Signature { get; set; }

        /// <summary>
        /// Expected as fourteen digits in the form yyyyMMddHHmmss; TransactionTime is the parsed
        /// view of it.
        /// </summary>
        [JsonProperty("TransactionTime")]
        public string? TransactionTimeValue { get; set; }

        /// <summary>
        /// Parsed on every read, not stored. Null, empty or malformed text makes ParseExact throw,
        /// and the catch returns the current local time instead, so two reads of a bad value can
        /// differ.
        /// </summary>
        [JsonIgnore]
        public DateTime TransactionTime
        {
            get
            {
                try
                {
                    return DateTime.ParseExact(TransactionTimeValue, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return DateTime.Now;
                }
            }
        }

        [JsonProperty("TIP")]
        public decimal? Tip { get; set; }

        [JsonProperty("AmountAuthorized")]
        public decimal? AmountAuthorized { get; set; }

        [JsonProperty("CustomerReceipt")]
        public string? CustomerReceipt { get; set; }

        [JsonProperty("MerchantReceipt")]
        public string? MerchantReceipt { get; set; }

        /// <summary>
        /// 000	TRANSACTION APPROVED
        /// 050 CARDHOLDER HAS SPENT ALL MONEY
        /// 051 NOT SUFFICIENT FUNDS
        /// 055 INCORRECT PIN
        /// 057 CARDHOLDER HAS RESTRICTED HIS TRANSACTIONS
        /// 76	SENT WITH OBSOLETE ACCOUNT AUTHORIZATION DATE
        /// 54	BAD PIN
        /// 107 PROVIDER SIDE TEMPORARY ERROR
        /// 198	FEE HAS TO BE INSERTED. PLEASE ALSO CHECK FECONFIG TABLE CONFIGURATION
        /// 201	FINANCIAL LIMIT EXCEEDED
        /// 878	TERMINAL SYNCHRONIZATION PROBLEM, CHECK TERMINAL'S SETTINGS IN ONEPOS
        /// 898	SMART CARDS ARE NOT ACCEPTED, PLEASE CHECK TERMINAL'S KEYS IN ONEPOS
        /// 999	CANNOT ESTABLISH CONNECTION TO SWITCH OR ANY OTHER GENERAL ERROR
        /// </summary>
        [JsonProperty("HostRC")]
        public string? HostRc { get; set; }

        #endregion

        /// <summary>
        /// Returns null when HostRc is null or empty. Otherwise it returns the resource text for a
        /// known code, or the unknown-code text with HostRc filled in.
        /// </summary>
        public string? GetHostRcText()
        {
            if (string.IsNullOrEmpty(HostRc)) { return null; }

            string desc = string.Empty;
            // Whitespace is trimmed before ToInt, and the cases compare against the integer it
            // returns.
            switch (HostRc.Trim().ToInt())
            {
                // The cases follow this switch, not the list on HostRc: 52 and 74 have entries
                // here, while 54 and 198 have none and get the unknown-code text.
                case 0:
                    desc = Properties.PayOneposResources.PayHostRC000;
                    break;
                case 50:
                    desc = Properties.PayOneposResources.PayHostRC050;
                    break;
                case 51:
                    desc = Properties.PayOneposResources.PayHostRC051;
                    break;
                case 52:
                    desc = Properties.PayOneposResources.PayHostRC052;
                    break;
                case 55:
                    desc = Properties.PayOneposResources.PayHostRC055;
                    break;
                case 57:
                    desc = Properties.PayOneposResources.PayHostRC057;
                    break;
                case 74:
                    desc = Properties.PayOneposResources.PayHostRC074;
                    break;
                case 76:
                    desc = Properties.PayOneposResources.PayHostRC076;
                    break;
                case 107:
                    desc = Properties.PayOneposResources.PayHostRC107;
                    break;
                case 201:
                    desc = Properties.PayOneposResources.PayHostRC201;
                    break;
                case 878:
                    desc = Properties.PayOneposResources.PayHostRC878;
                    break;
                case 898:
                    desc = Properties.PayOneposResources.PayHostRC898;
                    break;
                case 999:
                    desc = Properties.PayOneposResources.PayHostRC999;
                    break;
            }

            // A code with no case, or a case whose resource is empty, leaves desc empty and falls
            // back to the unknown-code format, which receives the untrimmed HostRc.
            return string.IsNullOrEmpty(desc) ? string.Format(Properties.PayOneposResources.PayHostRCUnknow, HostRc) : desc;
        }

        /// <summary>
        /// Returns an empty string, not null, when neither source gives text; the host code text is
        /// computed twice along this path.
        /// </summary>
        public string? GetReasonDecline()
        {
            if (!string.IsNullOrEmpty(RespMessage))
            {
                return RespMessage;
            }

            // Non-empty whenever HostRc is non-empty, unless the resource strings themselves are
            // empty, so the final empty string is mainly reached when HostRc is missing.
            if (!string.IsNullOrEmpty(GetHostRcText()))
            {
                return GetHostRcText();
            }

            return string.Empty;
        }
    }
}
