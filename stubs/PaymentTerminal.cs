// Stand-in for the card payment terminal and its payment app, reached through the host's
// IGPPayPaymentService. It answers each request's JSON from what the request asks, approves every
// card payment in full with its one test card, and keeps a journal of what it approved until the
// day is closed. It is not the terminal: no card is read and no bank is asked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galviren;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class PaymentTerminal : IGPPayPaymentService
    {
        private const string CardNumber = "4111111111111111";

        private const string CardBrand = "VISA";

        private readonly string terminalId;

        private readonly string merchantId;

        private readonly string serialNumber;

        private readonly int currencyCode;

        private readonly List<JObject> journal = new List<JObject>();

        private int sequence;

        /// <param name="currencyCode">ISO 4217 numeric code of the terminal's active currency, e.g. 203 for CZK.</param>
        public PaymentTerminal(string terminalId, string merchantId, string serialNumber, int currencyCode)
        {
            this.terminalId = terminalId;
            this.merchantId = merchantId;
            this.serialNumber = serialNumber;
            this.currencyCode = currencyCode;
        }

        /// <summary>
        /// The configuration state the terminal reports; 0 means it waits for its TMS download.
        /// </summary>
        public int ConfigState { get; set; }

        public Task<string> PayIntentExecute(string requestJson, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var request = JObject.Parse(requestJson);
            var answer = new JObject { ["TransactionID"] = request["TransactionID"], ["Result"] = (int)PayResult.Approved };
            var operation = (string)request["Operation"];
            lock (journal)
            {
                switch (operation)
                {
                    case "CP":
                    case "CR":
                        Approve(request, answer, operation == "CR");
                        break;
                    case "CU":
                    case "CC":
                        Reverse(request, answer, operation == "CU" ? "VOID" : "CANCEL");
                        break;
                    case "CL":
                        answer["TerminalID"] = terminalId;
                        answer["MerchantReceipt"] = $"LINE CHECK OK\nTID {terminalId}\n{DateTime.Now:dd.MM.yyyy HH:mm:ss}";
                        break;
                    case "TG":
                        answer["tid"] = terminalId;
                        answer["mid"] = merchantId;
                        answer["serialNumber"] = serialNumber;
                        answer["activeCurrency"] = currencyCode;
                        answer["supportedLang"] = "sk,cz,en";
                        answer["activeLang"] = "cz";
                        answer["configState"] = ConfigState;
                        break;
                    case "CM":
                        answer["LastTmsCheck"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                        break;
                    case "TS":
                    case "ZP":
                        answer["hostCounters"] = new JArray(Counters());
                        if (operation == "ZP")
                            journal.Clear();
                        break;
                    default:
                        answer["Result"] = (int)PayResult.Failed;
                        answer["RespMessage"] = $"Operation {operation} is not supported.";
                        break;
                }
            }
            return Task.FromResult(answer.ToString(Formatting.None));
        }

        private void Approve(JObject request, JObject answer, bool credit)
        {
            sequence++;
            // The authorization code is derived from the sequence number: for sequence 2 it is 2 *
            // 7919 % 1000000 = 15838, written as 015838. A real terminal instead receives the code
            // from the issuer's authorization.
            var entry = new JObject
            {
                ["HostTransID"] = $"{DateTime.Now:yyMMdd}{sequence:D6}",
                ["SequenceNumber"] = sequence.ToString("D6"),
                ["AuthCode"] = (sequence * 7919 % 1000000).ToString("D6"),
                ["AmountAuthorized"] = request["Amount"],
                ["CurrencyCode"] = request["CurrencyCode"] ?? currencyCode,
                ["Credit"] = credit,
            };
            journal.Add(entry);
            Answer(entry, answer, credit ? "REFUND" : "SALE");
        }

        private void Reverse(JObject request, JObject answer, string kind)
        {
            var entry = journal.FirstOrDefault(e => (string)e["HostTransID"] == (string)request["HostTransID"]);
            if (entry == null)
            {
                answer["Result"] = (int)PayResult.Declined;
                answer["RespMessage"] = $"Transaction {request["HostTransID"]} not found.";
                return;
            }
            journal.Remove(entry);
            Answer(entry, answer, kind);
        }

        private void Answer(JObject entry, JObject answer, string kind)
        {
            var now = DateTime.Now;
            answer.Merge(entry);
            answer.Remove("Credit");
            var maskedPan = CardNumber.Substring(0, 6) + new string('*', CardNumber.Length - 10) + CardNumber.Substring(CardNumber.Length - 4);
            answer["MaskedPAN"] = maskedPan;
            answer["CardBrand"] = CardBrand;
            answer["PINindicator"] = "Y";
            answer["TerminalID"] = terminalId;
            answer["TransactionTime"] = now.ToString("yyyyMMddHHmmss");
            var receipt = string.Join("\n",
                $"TID {terminalId} MID {merchantId}",
                kind,
                string.Format(CultureInfo.InvariantCulture, "AMOUNT {0:0.00} ({1})", (decimal)entry["AmountAuthorized"], entry["CurrencyCode"]),
                $"{CardBrand} {maskedPan}",
                $"AUTH {entry["AuthCode"]} SEQ {entry["SequenceNumber"]}",
                now.ToString("dd.MM.yyyy HH:mm:ss"));
            answer["CustomerReceipt"] = receipt + "\nCUSTOMER COPY";
            answer["MerchantReceipt"] = receipt + "\nMERCHANT COPY";
        }

        private JObject Counters()
        {
            var debits = journal.Where(e => !(bool)e["Credit"]).ToList();
            var credits = journal.Where(e => (bool)e["Credit"]).ToList();
            return new JObject
            {
                ["RecordId"] = terminalId,
                ["DebitCount"] = debits.Count,
                ["DebitAmount"] = debits.Sum(e => (decimal)e["AmountAuthorized"]),
                ["CreditCount"] = credits.Count,
                ["CreditAmount"] = credits.Sum(e => (decimal)e["AmountAuthorized"]),
            };
        }
    }
}
