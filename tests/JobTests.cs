/*
 * Drives the driver end to end, one test per job: registration through the host's global events,
 * the settings grid and setter rules, licence refusal, device test, payment, refund, cancel,
 * status, link test, day reports, receipts, device info, decline texts and progress. Most tests
 * build a fresh config, fake terminal and driver through Harness, so no test leans on another's
 * state. Printers are registered under fresh codes. Assertions read fields such as Operation,
 * Amount and CurrencyCode from the requests the fake terminal records, to check exactly what the
 * driver sent.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galviren;
using Galviren.Devices.PayOnepos;
using Galviren.Devices.PayOnepos.Models;
using Galviren.Models;
using Xunit;

namespace PayOnepos.Tests
{
    /// <summary>
    /// One test a job, through the module as the host joins it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The driver is built before any event is raised. An unknown device type (99) then gets
        /// neither a config nor an output driver. For PAY_ONEPOS, a ConfigDevice or OutputDriver
        /// that is already filled stays the same instance rather than being replaced.
        /// </summary>
        [Fact]
        public void Registration_fills_PAY_ONEPOS_and_leaves_the_rest_alone()
        {
            var config = Harness.NewConfig();
            var driver = Harness.NewDriver(config);
            Assert.NotNull(driver);

            var otherConfig = new GalvirenGlobalEvents.InitializeDeviceConfigArgs((DeviceType)99);
            GlobalGalviren.GalvirenEvents.OnInitializeDeviceConfig(otherConfig);
            Assert.Null(otherConfig.ConfigDevice);
            var otherDevice = new GalvirenGlobalEvents.InitDeviceArgs((DeviceType)99, new ConfigDevice(config));
            GlobalGalviren.GalvirenEvents.OnInitDevice(otherDevice);
            Assert.Null(otherDevice.OutputDriver);

            var filled = new ConfigPayOnepos();
            var filledConfig = new GalvirenGlobalEvents.InitializeDeviceConfigArgs(DeviceType.PAY_ONEPOS) { ConfigDevice = filled };
            GlobalGalviren.GalvirenEvents.OnInitializeDeviceConfig(filledConfig);
            Assert.Same(filled, filledConfig.ConfigDevice);
            var filledDevice = new GalvirenGlobalEvents.InitDeviceArgs(DeviceType.PAY_ONEPOS, new ConfigDevice(config)) { OutputDriver = driver };
            GlobalGalviren.GalvirenEvents.OnInitDevice(filledDevice);
            Assert.Same(driver, filledDevice.OutputDriver);
        }

        [Fact]
        public void Settings_grid_shows_translated_names_and_ordered_categories()
        {
            // TypeDescriptor returns the metadata a property grid would show, so display names,
            // descriptions and categories come from the attributes on the config.
            var properties = TypeDescriptor.GetProperties(Harness.NewConfig());

            Assert.Equal("Měna", properties["CurrencyCode"].DisplayName);
            Assert.Equal("Nastavení měny", properties["CurrencyCode"].Description);
            Assert.Equal("1.Základní nastavení", properties["CurrencyCode"].Category);
            Assert.Equal("2.Tisk pokladniho dokladu v zarizeni", properties["PrintMerchant"].Category);
            Assert.Equal("Čekání na start služby", properties["ServiceStartWait"].DisplayName);
            Assert.Equal("1.Základní nastavení", properties["ServiceStartWait"].Category);
            // Every category except those of SerialNo and DynamicAttributeManager must start with
            // 1. or 2. and then a word character; the numeric prefix orders the groups in a grid
            // that sorts categories by name.
            foreach (PropertyDescriptor property in properties)
                if (property.Name != nameof(ConfigPayOnepos.SerialNo) && property.Name != nameof(ConfigPayOnepos.DynamicAttributeManager))
                    Assert.Matches(@"^[12]\.\w", property.Category);
            // Enum members carry their own DescriptionAttribute texts, read through
            // GlobalGalviren.GetAtt.
            Assert.Equal("System send customer copy to print", GlobalGalviren.GetAtt(PtcPrintCustomer.Send, new DescriptionAttribute()).Description);
            Assert.Equal("Cesky", GlobalGalviren.GetAtt(Language.cz, new DescriptionAttribute()).Description);
        }

        [Fact]
        public void Settings_cut_or_reset_values_by_their_rules()
        {
            var config = Harness.NewConfig();

            // A four-letter currency is cut to its first three letters, so EURO is stored as EUR.
            config.CurrencyCode = "EURO";
            Assert.Equal("EUR", config.CurrencyCode);
            // MaxWaitTransact keeps values from 5 to 300 inclusive; 4 and 301 both fall back to
            // 180 rather than being moved to the nearest bound.
            foreach (var (value, kept) in new[] { (4, 180), (5, 5), (300, 300), (301, 180) })
            {
                config.MaxWaitTransact = value;
                Assert.Equal(kept, config.MaxWaitTransact);
            }
            // The store name and address are cut to 250 characters (300 and 251 both become 250),
            // while a short city such as Brno, 4 characters, is kept whole.
            config.StoreName = new string('n', 300);
            config.StoreAddress = new string('a', 251);
            config.StoreCity = "Brno";
            Assert.Equal(new[] { 250, 250, 4 }, new[] { config.StoreName.Length, config.StoreAddress.Length, config.StoreCity.Length });
        }

        [Fact]
        public void Licence_refusal_stops_device_test_and_payment()
        {
            var terminal = new FakeTerminal(Harness.NewTerminal());
            // With licensed false, both the device test and a payment throw MessageException, and
            // the empty request list shows the refusal happens before anything reaches the
            // terminal.
            var driver = Harness.Start(terminal, licensed: false);

            Assert.Throws<MessageException>(() => driver.TestDevice(1));
            Assert.Throws<MessageException>(() => driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 10 }));
            Assert.Empty(terminal.Requests);
        }

        [Fact]
        public void Device_test_reads_the_terminal_configuration_once_then_checks_the_line()
        {
            var terminal = new FakeTerminal(Harness.NewTerminal());
            var config = Harness.NewConfig();
            // Currency and language are set to values other than those the terminal reports, so
            // the test can see them overwritten.
            config.CurrencyCode = "EUR";
            config.UILanguage = Language.de;
            var driver = Harness.Start(terminal, config);

            // The first test with flag 1 sends TG, then CM, then CL. The config then holds the
            // terminal ID, merchant ID, serial number and currency the terminal reported, and the
            // language changes from de to cz.
            Assert.True(driver.TestDevice(1));
            Assert.Equal(new[] { "T0000042", "M000000042", "SN42", "CZK" }, new[] { config.TerminalID, config.MerchantID, config.SerialNo, config.CurrencyCode });
            Assert.Equal(Language.cz, config.UILanguage);
            Assert.Equal(new[] { "TG", "CM", "CL" }, Operations(terminal));

            // Flag 0 sends no request at all. A second run with flag 1 adds only CL, so the
            // terminal configuration is read once per driver.
            Assert.True(driver.TestDevice(0));
            Assert.Equal(3, terminal.Requests.Count);
            Assert.True(driver.TestDevice(1));
            Assert.Equal(new[] { "TG", "CM", "CL", "CL" }, Operations(terminal));
        }

        [Fact]
        public void Card_payment_is_approved_and_fills_the_pay_data()
        {
            var terminal = new FakeTerminal(Harness.NewTerminal());
            var config = Harness.NewConfig();
            // Printing on the device and asking for a tip together give the Control value checked
            // below.
            config.PrintCustomer = PtcPrintCustomer.Device;
            config.AskForTip = true;
            var driver = Harness.Start(terminal, config);

            // The reference is longer than ten characters and is sent cut to its first ten,
            // INVOICE-20, in InvNumber.
            var pay = driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 125.50m, mena = "CZK", referencia = "INVOICE-2026-0001" });

            Assert.Equal(PayResult.Approved, pay.odpoved);
            Assert.True(pay.je_odpoved);
            Assert.Null(pay.ErrorNo);
            Assert.Equal(125.50m, pay.suma);
            Assert.Equal("CZK", pay.mena);
            // The card number comes back masked, and the terminal field takes the terminal ID the
            // terminal reported.
            Assert.Equal(new[] { "411111******1111", "VISA", "T0000042" }, new[] { pay.karta_cislo, pay.karta_znacka, pay.terminal });
            Assert.False(string.IsNullOrEmpty(pay.uid) || string.IsNullOrEmpty(pay.autorizacny_kod) || string.IsNullOrEmpty(pay.sekvencny_kod));
            var request = terminal.Requests.Single();
            Assert.Equal("CP", (string)request["Operation"]);
            Assert.Equal(125.50m, (decimal)request["Amount"]);
            // The three-letter currency goes out as its ISO 4217 numeric code, 203 for CZK.
            Assert.Equal(203, (int)request["CurrencyCode"]);
            Assert.Equal("INVOICE-20", (string)request["InvNumber"]);
            Assert.Equal(2 + 32, (int)request["Control"]); // print on the terminal, ask for a tip
        }

        [Fact]
        public void Refund_goes_as_CR_in_the_configured_currency()
        {
            var terminal = new FakeTerminal(Harness.NewTerminal());
            var driver = Harness.Start(terminal);

            // The PayData gives no currency, so the request takes the configured one, 203.
            var refund = driver.PayExecute(new PayData { PayMode = PayMode.Return, taskid = Harness.NewTaskId(), suma = 40 });

            Assert.Equal(PayResult.Approved, refund.odpoved);
            Assert.Equal(40, refund.suma);
            var request = terminal.Requests.Single();
            Assert.Equal("CR", (string)request["Operation"]);
            Assert.Equal(40, (decimal)request["Amount"]);
            Assert.Equal(203, (int)request["CurrencyCode"]);
        }

        [Fact]
        public void Cancel_of_a_known_payment_is_a_void_with_its_card_data()
        {
            var terminal = new FakeTerminal(Harness.NewTerminal());
            var driver = Harness.Start(terminal);
            var paid = driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 80, mena = "CZK" });

            // The cancel names the earlier payment only by its uid; the driver fills the rest from
            // the payment it remembers.
            var cancel = driver.PayExecute(new PayData { PayMode = PayMode.Cancel, taskid = Harness.NewTaskId(), uid = paid.uid, suma = 80 });

            Assert.Equal(PayResult.Approved, cancel.odpoved);
            var request = terminal.Requests.Last();
            Assert.Equal("CU", (string)request["Operation"]);
            // The void carries the host transaction ID, the sequence number, the last four digits
            // of the masked card, the terminal ID and the original date formatted as yyMMdd.
            Assert.Equal(new[] { paid.uid, paid.sekvencny_kod, "1111", "T0000042", paid.dat_vykonane.ToString("yyMMdd") },
                new[] { "HostTransID", "SequenceNumber", "Last4PANnumber", "TerminalID", "OriginalDate" }.Select(name => (string)request[name]));
        }

        [Fact]
        public async Task Status_and_a_repeated_task_id_are_answered_from_memory()
        {
            // The gate holds back the fake terminal's answer, so the payment stays in progress
            // until SetResult is called.
            var gate = new TaskCompletionSource<bool>();
            var terminal = new FakeTerminal(async (request, token) =>
            {
                await gate.Task;
                return FakeTerminal.Approved(request, new { AmountAuthorized = 10, HostTransID = "H1" }).ToString();
            });
            var driver = Harness.Start(terminal);
            var taskId = Harness.NewTaskId();

            var payment = Task.Run(() => driver.PayExecute(new PayData { taskid = taskId, suma = 10 }));
            // Waits up to five seconds for the payment request to reach the terminal before asking
            // for the state.
            SpinWait.SpinUntil(() => terminal.Requests.Count == 1, 5000);
            var waiting = driver.PayExecute(new PayData { PayMode = PayMode.GetState, taskid = taskId });
            // A state request for a task that is still in progress gives error 500.
            Assert.Equal(500, waiting.ErrorNo);
            gate.SetResult(true);
            var paid = await payment;

            // Once the payment has finished, a state request and a repeated payment with the same
            // task ID both return the very same PayData object, and the terminal sees no second
            // request.
            Assert.Same(paid, driver.PayExecute(new PayData { PayMode = PayMode.GetState, taskid = taskId }));
            Assert.Same(paid, driver.PayExecute(new PayData { taskid = taskId, suma = 10 }));
            Assert.Single(terminal.Requests);
            // A task ID the driver has never seen gives error 600.
            Assert.Equal(600, driver.PayExecute(new PayData { PayMode = PayMode.GetState, taskid = Harness.NewTaskId() }).ErrorNo);
        }

        [Fact]
        public void Link_test_is_approved_and_prints_the_merchant_receipt()
        {
            var printer = Harness.NewPrinter(out var code);
            var config = Harness.NewConfig();
            config.PrintMerchantCodes = code;
            // The fake approves every request and returns a merchant receipt of one space.
            var driver = Harness.Start(new FakeTerminal(request => FakeTerminal.Approved(request, new { MerchantReceipt = " " })), config);

            Assert.True(driver.PayLinkTest());
            // The second link test runs against another terminal set through SetCommServiceDriver.
            // Across both link tests only one bill reaches the printer, and it holds LINE CHECK
            // OK.
            driver.SetCommServiceDriver(Harness.NewTerminal());
            Assert.True(driver.PayLinkTest());
            Assert.Contains("LINE CHECK OK", printer.Bills.Single().Lines);
        }

        [Fact]
        public void Day_reports_give_payments_as_income_and_refunds_as_outgoing()
        {
            var driver = Harness.Start(Harness.NewTerminal());
            driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 100, mena = "CZK" });
            driver.PayExecute(new PayData { PayMode = PayMode.Return, taskid = Harness.NewTaskId(), suma = 30, mena = "CZK" });

            // An X report (true) is taken before the Z report (false), and both list the same two
            // lines.
            var x = driver.PayDayReport(true);
            var z = driver.PayDayReport(false);

            foreach (var report in new[] { x, z })
            {
                // Payments count as income and refunds as outgoing. A payment of 100 and a refund
                // of 30 give one line each, with name, count, amount and income flag.
                Assert.Equal(new[] { ("Denní report platby CZK", 1, 100m, true), ("Denní report převodu CZK", 1, 30m, false) },
                    report.Items.Select(i => (i.Name, i.Count, i.Amount, i.InCome)));
            }
            // After the Z report, a fresh X report has no items, so the counts do not carry past
            // the Z report.
            Assert.Empty(driver.PayDayReport(true).Items);
        }

        [Fact]
        public void Receipts_of_a_payment_go_to_the_merchant_and_customer_printers()
        {
            var merchantPrinter = Harness.NewPrinter(out var merchantCode);
            var customerPrinter = Harness.NewPrinter(out var customerCode);
            var config = Harness.NewConfig();
            config.PrintMerchantCodes = merchantCode;
            config.PrintCustomerCodes = customerCode;
            config.PrintCustomer = PtcPrintCustomer.Device;
            config.PrintCustomerSimple = false;
            var driver = Harness.Start(Harness.NewTerminal(), config);

            driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 12, mena = "CZK" });

            // The merchant and customer copies each land on their own printer as exactly one bill.
            Assert.Contains("MERCHANT COPY", merchantPrinter.Bills.Single().Lines);
            Assert.Contains("CUSTOMER COPY", customerPrinter.Bills.Single().Lines);
        }

        [Fact]
        public void Device_info_names_the_module_and_its_connection()
        {
            var driver = Harness.Start(Harness.NewTerminal());

            var info = driver.GetDeviceInfo();

            // The version reported is the version of the driver's assembly.
            Assert.Equal(typeof(PayOneposDriver).Assembly.GetName().Version.ToString(), info.Version);
            // The name is compared after Trim, so padding around it is allowed.
            Assert.Equal("Onepos", info.Name.Trim());
            Assert.Equal("GPAndrIntent", info.ConnectionType);
            // The driver does not claim an empty port change, and InitDriver must run without
            // throwing.
            Assert.False(driver.CheckPortIdentity(new PortChangeEventArgs()));
            driver.InitDriver();
        }

        [Fact]
        public void Decline_texts_come_from_the_host_code_or_the_terminal_message()
        {
            // A host code maps to a fixed text, and the space-padded " 51" is read as 051 as well.
            Assert.Equal("051 - NEDOSTATEK PROSTŘEDKŮ", new TransactionResponse { HostRc = "051" }.GetHostRcText());
            Assert.Equal("051 - NEDOSTATEK PROSTŘEDKŮ", new TransactionResponse { HostRc = " 51" }.GetReasonDecline());
            // An unknown code such as 123 gives a generic text with the code in front.
            Assert.Equal("123- neznanmá chybová hláška od banky ", new TransactionResponse { HostRc = "123" }.GetHostRcText());
            // A terminal message, when present, wins over the host code text.
            Assert.Equal("CARD BLOCKED", new TransactionResponse { HostRc = "051", RespMessage = "CARD BLOCKED" }.GetReasonDecline());
            // With no code, GetHostRcText returns null while GetReasonDecline returns an empty
            // string.
            Assert.Null(new TransactionResponse().GetHostRcText());
            Assert.Equal(string.Empty, new TransactionResponse().GetReasonDecline());
        }

        [Fact]
        public void Progress_is_shown_during_a_payment_and_Dispose_ends_a_wait()
        {
            var progress = new List<int>();
            var driver = Harness.Start(Harness.NewTerminal());
            driver.ShowProgress += progress.Add;
            driver.PayExecute(new PayData { taskid = Harness.NewTaskId(), suma = 5 });
            // Distinct drops repeated values, so only the order of first appearance is checked:
            // 10, 50, then 0.
            Assert.Equal(new[] { 10, 50, 0 }, progress.Distinct());

            // The silent terminal never answers, so the link test keeps waiting until Dispose is
            // called.
            var silent = FakeTerminal.Silent();
            var waiting = Harness.Start(silent);
            var watch = Stopwatch.StartNew();
            var linkTest = Task.Run(() => waiting.PayLinkTest());
            SpinWait.SpinUntil(() => silent.Requests.Count == 1, 5000);
            waiting.Dispose();
            // The waiting call ends with MessageException code 404, within four seconds of its
            // start.
            var error = Assert.Throws<MessageException>(() => linkTest.GetAwaiter().GetResult());
            Assert.Equal(404, error.ErrorCode);
            Assert.True(watch.ElapsedMilliseconds < 4000);
        }

        /// <summary>
        /// Lists the Operation field of every recorded request in order; RuleTests uses it too.
        /// </summary>
        internal static string[] Operations(FakeTerminal terminal) => terminal.Requests.Select(r => (string)r["Operation"]).ToArray();
    }
}
