/*
 * Checks the rules behind the jobs in JobTests: country-dependent defaults, the one-time licence
 * warning, device test branches and retries, and how declines, failures and partial approvals map
 * onto PayData. It also checks the choice between a void and a cancel by host ID, refused inputs,
 * which counters the day report uses, the customer receipt modes, the print queue and failing link
 * tests. Most cases start a fresh driver from Harness with a fake terminal built on
 * FakeTerminal.Approved, overriding only the answer fields under test. Error numbers and message
 * texts are asserted exactly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Galviren;
using Galviren.Core;
using Galviren.Devices.PayOnepos;
using Galviren.Devices.PayOnepos.Models;
using Galviren.Models;
using Galviren.UI;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace PayOnepos.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Settings_defaults_follow_the_host_country_and_host_calls_work()
        {
            try
            {
                // Country.IsCZ is static, so finally sets it back, keeping later tests on the
                // Czech defaults even when the assertion fails.
                Country.IsCZ = false;
                var elsewhere = Harness.NewConfig();
                // Outside the Czech setting, the defaults are EUR and Slovak.
                Assert.Equal(("EUR", Language.sk), (elsewhere.CurrencyCode, elsewhere.UILanguage));
            }
            finally
            {
                Country.IsCZ = true;
            }
            var config = Harness.NewConfig();
            Assert.Equal(("CZK", Language.cz), (config.CurrencyCode, config.UILanguage));

            var operations = new[] { Operation.COMMAND_BANK_SERV_LOGIN, Operation.COMMAND_BANK_SERV_STORNO, Operation.COMMAND_BANK_SERV_REPORT_APP, Operation.COMMAND_BANK_SERV_REPORT, Operation.COMMAND_BANK_SERV_SET_AMOUNT };
            // Login, cancel and both report operations are possible; setting the amount is not.
            Assert.Equal(new[] { true, true, true, true, false }, operations.Select(config.IsPossible));
            var refreshed = 0;
            config.AfterRefresh += (sender, e) => refreshed++;
            // Refresh raises AfterRefresh exactly once.
            config.Refresh();
            Assert.Equal(1, refreshed);
            // Changing the clone's currency leaves the original at CZK.
            var clone = (ConfigPayOnepos)config.Clone();
            clone.CurrencyCode = "EUR";
            Assert.Equal("CZK", config.CurrencyCode);
            Assert.False(string.IsNullOrEmpty(config.GetVersion()));
        }

        [Fact]
        public void Licence_warning_is_reported_once_on_the_next_result()
        {
            var driver = Harness.Start(Harness.NewTerminal());
            // The pending warning lives in a non-public property named infoOdpoved, set here
            // through reflection.
            typeof(PayOneposDriver).GetProperty("infoOdpoved", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(driver, new Answer { Message = "Licence ends soon", EventType = TraceEventType.Warning, ErrorLevel = 60 });

            var first = driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 10 });
            var second = driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 10 });

            // The first result carries the warning's type, level 60 and text and is still
            // approved. The second has Information and no error number, so one result uses up the
            // warning.
            Assert.Equal((TraceEventType.Warning, 60, "Licence ends soon"), (first.ErrorType, first.ErrorNo.Value, first.ErrorMessage));
            Assert.Equal(PayResult.Approved, first.odpoved);
            Assert.Equal((TraceEventType.Information, (int?)null), (second.ErrorType, second.ErrorNo));
        }

        [Fact]
        public void Device_test_skips_the_download_and_the_line_check_when_not_wanted()
        {
            var standIn = Harness.NewTerminal();
            // ConfigState 1 on the terminal and CheckLine 0 in the config together leave only the
            // TG request, with neither CM nor CL.
            standIn.ConfigState = 1;
            var terminal = new FakeTerminal(standIn);
            var config = Harness.NewConfig();
            config.CheckLine = 0;

            Assert.True(Harness.Start(terminal, config).TestDevice(1));
            Assert.Equal(new[] { "TG" }, JobTests.Operations(terminal));
        }

        [Fact]
        public void Device_test_retries_a_terminal_that_does_not_answer()
        {
            var answered = 0;
            // The first call comes back cancelled, as an unanswered request would; every later
            // call is approved.
            var terminal = new FakeTerminal((request, token) => Interlocked.Increment(ref answered) == 1
                ? Task.FromCanceled<string>(new CancellationToken(true))
                : Task.FromResult(FakeTerminal.Approved(request).ToString()));
            var config = Harness.NewConfig();
            // With ReadConfig false, TG and CM are not sent, so the two CL requests show one retry
            // after the cancelled call.
            config.ReadConfig = false;
            config.ServiceStartWait = 1;

            Assert.True(Harness.Start(terminal, config).TestDevice(1));
            Assert.Equal(new[] { "CL", "CL" }, JobTests.Operations(terminal));
        }

        [Fact]
        public void Declined_payment_gives_700_and_a_failed_one_450()
        {
            PayData Pay(FakeTerminal terminal) => Harness.Start(terminal).PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 20 });

            // Result 1 is a decline with error 700 and the terminal's message. Result 2 and an
            // exception from the terminal call both end as Failed with 450.
            var declined = Pay(new FakeTerminal(request => FakeTerminal.Approved(request, new { Result = 1, RespMessage = "NOT SUFFICIENT FUNDS" })));
            var failed = Pay(new FakeTerminal(request => FakeTerminal.Approved(request, new { Result = 2 })));
            var broken = Pay(new FakeTerminal((request, token) => Task.FromException<string>(new InvalidOperationException("payment app stopped"))));

            Assert.Equal((PayResult.Declined, 700, "NOT SUFFICIENT FUNDS"), (declined.odpoved, declined.ErrorNo.Value, declined.ErrorMessage));
            Assert.Equal((PayResult.Failed, 450, "Chyba transakce"), (failed.odpoved, failed.ErrorNo.Value, failed.ErrorMessage));
            Assert.Equal((PayResult.Failed, 450), (broken.odpoved, broken.ErrorNo.Value));
            // For a thrown exception, its message is kept inside ErrorMessage.
            Assert.Contains("payment app stopped", broken.ErrorMessage);
            // None of the three is marked as answered in je_odpoved.
            Assert.All(new[] { declined, failed, broken }, pay => Assert.False(pay.je_odpoved));
        }

        [Fact]
        public void Partial_authorisation_lowers_the_amount_with_a_warning_and_keeps_the_tip()
        {
            // The terminal authorises 15 of the 20 asked for, plus a tip of 2.
            var terminal = new FakeTerminal(request => FakeTerminal.Approved(request, new { AmountAuthorized = 15, TIP = 2 }));

            var pay = Harness.Start(terminal).PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 20 });

            // The amount drops from 20 to 15 and the result stays Approved, with a warning that
            // names both sums.
            Assert.Equal((PayResult.Approved, 15m, TraceEventType.Warning), (pay.odpoved, pay.suma, pay.ErrorType));
            Assert.Contains("15", pay.ErrorMessage);
            Assert.Contains("20", pay.ErrorMessage);
            // The tip is taken over and marked as coming from the device.
            Assert.Equal((2m, true), (pay.tip, pay.tip_zariadenie));

            // When the answer has no AmountAuthorized, the requested 20 stays.
            var withoutAmount = Harness.Start(new FakeTerminal(request => FakeTerminal.Approved(request))).PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 20 });
            Assert.Equal((PayResult.Approved, 20m), (withoutAmount.odpoved, withoutAmount.suma));
        }

        [Fact]
        public void Answer_with_another_transaction_id_is_declined()
        {
            // A TransactionID that differs from the one sent turns an otherwise approved answer
            // into a decline with je_odpoved false.
            var terminal = new FakeTerminal(request => FakeTerminal.Approved(request, new { TransactionID = "0101000000", AmountAuthorized = 20 }));

            var pay = Harness.Start(terminal).PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 20 });

            Assert.Equal((PayResult.Declined, "ID transakce je odlišný!", false), (pay.odpoved, pay.ErrorMessage, pay.je_odpoved));
        }

        [Fact]
        public void Cancel_without_usable_card_data_goes_by_host_transaction_id()
        {
            // The fake echoes the HostTransID it receives, so the check inside Cancel sees the uid
            // come back.
            var terminal = new FakeTerminal(request => FakeTerminal.Approved(request, new { AmountAuthorized = 50, HostTransID = (string)request["HostTransID"] }));
            // Each call starts a new driver with a new task ID over the same fake, so the last
            // recorded request is always this cancel.
            string Cancel(PayData payData)
            {
                payData.PayMode = PayMode.Cancel;
                payData.taskid = Harness.NewTaskId();
                Assert.Equal(PayResult.Approved, Harness.Start(terminal).PayExecute(payData).odpoved);
                Assert.Equal(payData.uid, (string)terminal.Requests.Last()["HostTransID"]);
                return (string)terminal.Requests.Last()["Operation"];
            }
            PayData WithCard(DateTime date) => new PayData { uid = Harness.NewTaskId(), suma = 50, terminal = "T1", sekvencny_kod = "000007", karta_cislo = "411111******1111", dat_vykonane = date };

            // Without card data the cancel goes as CC. With card data it goes as CC when the
            // payment is 91 days old and as CU when it is 89 days old, so the age limit lies
            // between the two.
            Assert.Equal("CC", Cancel(new PayData { uid = Harness.NewTaskId(), suma = 50 }));
            Assert.Equal("CC", Cancel(WithCard(DateTime.Now.AddDays(-91))));
            Assert.Equal("CU", Cancel(WithCard(DateTime.Now.AddDays(-89))));
        }

        [Fact]
        public void Reservation_missing_uid_and_missing_task_id_are_refused()
        {
            var terminal = new FakeTerminal(Harness.NewTerminal());
            var driver = Harness.Start(terminal);

            var reservation = driver.PayExecute(new PayData { PayMode = PayMode.Reservation, taskid = Harness.NewTaskId(), suma = 10 });
            var cancel = driver.PayExecute(new PayData { PayMode = PayMode.Cancel, taskid = Harness.NewTaskId() });
            // This state request has no task ID.
            var state = driver.PayExecute(new PayData { PayMode = PayMode.GetState });

            // Reservation is not supported, a cancel needs a uid and a state request needs a task
            // ID. All three come back Declined with 500, and no request reaches the terminal.
            Assert.Equal(new[] { "Rezervaceni neni implementováno u platobniho zařiení", "Číslo transakce není nastavené", "TaskID neni nastavene" },
                new[] { reservation, cancel, state }.Select(p => p.ErrorMessage));
            Assert.All(new[] { reservation, cancel, state }, p => Assert.Equal((PayResult.Declined, 500), (p.odpoved, p.ErrorNo.Value)));
            Assert.Empty(terminal.Requests);
        }

        [Fact]
        public void Day_report_prefers_host_counters_leaves_out_zero_lines_and_needs_some()
        {
            // The host counters hold debits of 2 for 50 and zero credits; the terminal counters
            // hold one credit of 9.
            var host = new JArray(new JObject { ["RecordId"] = "H", ["DebitCount"] = 2, ["DebitAmount"] = 50, ["CreditCount"] = 0, ["CreditAmount"] = 0 });
            var terminalCounters = new JArray(new JObject { ["RecordId"] = "T", ["CreditCount"] = 1, ["CreditAmount"] = 9 });
            DayReportInfo Report(object counters) => Harness.Start(new FakeTerminal(request => FakeTerminal.Approved(request, counters))).PayDayReport(false);

            var both = Report(new { hostCounters = host, terminalCounters });
            var terminalOnly = Report(new { terminalCounters });

            // When both sources are present, only host counters are used and the zero credit line
            // is left out, leaving one income line H. Terminal counters alone give one outgoing
            // line T.
            Assert.Equal(new[] { ("H", 2, 50m, true) }, both.Items.Select(i => (i.RecordID, i.Count, i.Amount, i.InCome)));
            Assert.Equal(new[] { ("T", 1, 9m, false) }, terminalOnly.Items.Select(i => (i.RecordID, i.Count, i.Amount, i.InCome)));
            // An answer with neither list throws MessageException with the report error text.
            var error = Assert.Throws<MessageException>(() => Report(new { }));
            Assert.Equal("Zrealizovat denní report pro terminál", error.Message);
        }

        [Fact]
        public void Customer_receipts_follow_the_PrintCustomer_mode()
        {
            // Each call gets its own printer, config and driver, so the bills counted belong to
            // that one payment.
            Printer Print(PtcPrintCustomer mode, PayMode payMode)
            {
                var printer = Harness.NewPrinter(out var code);
                var config = Harness.NewConfig();
                config.PrintCustomer = mode;
                config.PrintCustomerCodes = code;
                config.StoreName = "Pekárna U Mostu";
                Harness.Start(Harness.NewTerminal(), config).PayExecute(new PayData { PayMode = payMode, taskid = Harness.NewTaskId(), suma = 12, mena = "CZK" });
                return printer;
            }

            // Send prints nothing for a payment, yet a refund still prints one bill, without the
            // store name. None prints nothing. Device prints one local bill with the store name
            // and the amount given with two decimals and the currency.
            Assert.Empty(Print(PtcPrintCustomer.Send, PayMode.Payment).Bills);
            Assert.DoesNotContain("Pekárna U Mostu", Print(PtcPrintCustomer.Send, PayMode.Return).Bills.Single().Lines);
            Assert.Empty(Print(PtcPrintCustomer.None, PayMode.Return).Bills);
            var local = Print(PtcPrintCustomer.Device, PayMode.Payment).Bills.Single().Lines;
            Assert.Contains("Pekárna U Mostu", local);
            Assert.Contains("Amount: 12.00 CZK", local);
        }

        [Fact]
        public void A_bill_that_fails_to_print_stays_queued_for_the_next_print()
        {
            // No printer is registered under this fresh code yet, so the merchant copy of the
            // payment cannot be printed.
            var code = "PRN" + Harness.NewTaskId();
            var config = Harness.NewConfig();
            config.PrintMerchantCodes = code;
            var driver = Harness.Start(Harness.NewTerminal(), config);

            Assert.Equal(PayResult.Approved, driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 7 }).odpoved);
            var printer = new Printer(System.IO.TextWriter.Null);
            // The printer is registered only after the payment.
            GlobalGalviren.ExternalDevices[code] = printer;
            driver.PayLinkTest();

            // The next link test prints the queued merchant copy first, then its own LINE CHECK OK
            // bill.
            Assert.Equal(2, printer.Bills.Count);
            Assert.Contains("MERCHANT COPY", printer.Bills[0].Lines);
            Assert.Contains("LINE CHECK OK", printer.Bills[1].Lines);
        }

        [Fact]
        public void Declined_link_test_throws_with_the_terminal_reason()
        {
            var withReason = new FakeTerminal(request => FakeTerminal.Approved(request, new { Result = 1, RespMessage = "HOST DOWN" }));
            var withoutReason = new FakeTerminal(request => FakeTerminal.Approved(request, new { Result = 1 }));

            // A decline with a terminal message ends the error text with that message in brackets;
            // without one, only the generic text remains.
            Assert.EndsWith("(HOST DOWN)", Assert.Throws<MessageException>(() => Harness.Start(withReason).PayLinkTest()).Message);
            Assert.Equal("Test terminálu se nezdařil", Assert.Throws<MessageException>(() => Harness.Start(withoutReason).PayLinkTest()).Message);
        }
    }
}
