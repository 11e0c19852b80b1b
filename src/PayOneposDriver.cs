/*
 * Drives a card payment terminal: each operation becomes a TransactionRequest, is sent as JSON
 * through the IGPPayPaymentService set by SetCommServiceDriver, and the JSON reply is read back as
 * a payment, day-report or configuration result. The public entry points (TestDevice, PayExecute,
 * PayDayReport, PayLinkTest) check the licence, build a request with a new time-based transaction
 * id and pass it to LowExecuteTransaction. LowExecuteTransaction serializes calls with a lock and
 * turns timeouts into MessageException code 404. Two static sliding buffers keep requests by task
 * id and answered payments by host transaction id, for later status queries and voids. Receipts
 * gathered during a call are queued in two lists and sent to external print devices in finally
 * blocks.
 */
using Newtonsoft.Json;
using Galviren.Devices.PayOnepos.Models;
using Galviren.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Tools;
using Galviren.Devices.PayOnepos.Properties;
using System.Diagnostics;
using Resources = Galviren.Devices.PayOnepos.Properties.PayOneposResources;

namespace Galviren.Devices.PayOnepos
{
    /// <summary>
    /// Ovládač pre platobný terminál Onepos
    /// </summary>
    public class PayOneposDriver : IOutputDriver, IDisposable, ITerminal
    {
        /// <summary>
        /// Platné konfiguračné parametre zariadenia
        /// </summary>
        ConfigPayOnepos config;

        /// <summary>
        /// Komunikačný canál pre zariadenia GP pay
        /// </summary>
        IGPPayPaymentService commService;

        /// <summary>
        /// Starts true, so the first TestDevice call always runs the full check; TestDevice sets it
        /// back to true when asked (situation 1) or when CheckLine hours have passed since
        /// lastFullTest.
        /// </summary>
        bool fullTest = true;
        /// <summary>
        /// Set after the first terminal configuration read, so TestDevice reads the configuration
        /// at most once per driver instance.
        /// </summary>
        bool configReaded = false;
        InfoDevice infoDevice;
        /// <summary>
        /// Holds the cancellation source only while a request is in flight, so Dispose can cancel
        /// it; it is null again once the reply arrives.
        /// </summary>
        CancellationTokenSource tokenSource = null;
        /// <summary>
        /// Transaction id of the last request built by a LowDo method, compared with the id echoed
        /// in the response by LowFillPayDataFromResponse.
        /// </summary>
        string actualTransactionID = null;
        /// <summary>
        /// Caches a passed licence check (or a warning-level one) so ValidMyLicense asks the
        /// licence manager only until it first succeeds.
        /// </summary>
        bool isValidLicense = false;
        DateTime lastFullTest = DateTime.Now;
        /// <summary>
        /// Last id returned by GetTransactionId, used to avoid handing out the same
        /// second-resolution id twice from this instance.
        /// </summary>
        string lastTransactionId = string.Empty;

        /// <summary>
        /// Static, so all driver instances in the process share it; it maps caller-supplied task
        /// ids to the PayData objects being processed, for duplicate detection and GetState
        /// queries.
        /// </summary>
        static SlidingBuffer<PayData> actualTransactions = new SlidingBuffer<PayData>(50);
        /// <summary>
        /// Static as well; it maps the host transaction id (uid) of each answered PayData to that
        /// object, so LowDoCancel can find card details for a void when the cancel request lacks
        /// them.
        /// </summary>
        static SlidingBuffer<PayData> approvedTransactions = new SlidingBuffer<PayData>(30);

        /// <summary>
        /// Per-instance lock, so one driver sends only one request to the terminal service at a
        /// time.
        /// </summary>
        object lockExecuteTransaction = new object();

        /// <summary>
        /// Konštuktro
        /// </summary>
        /// <param name="config"></param>
        public PayOneposDriver(IConfigDevice config)
        {
            // A null config falls back to defaults; a config of any other IConfigDevice type
            // leaves this.config unset.
            if (config == null)
                config = new ConfigPayOnepos(); // defaultná konfigurácia

            if (config is ConfigPayOnepos)
                this.config = config as ConfigPayOnepos;

            // ! casovo narocnu operaciu sa nesnazime robit v konstruktore, robime nutne pripadne az neskor,                       
        }


        /// <summary>
        /// Volá sa v prípade, že nastala možnosť zmeny stavu zariadenia
        /// </summary>
        public event DeviceState4.ChangeStateHandler ChangeState;

        /// <summary>
        /// Aktualizácia progressu (<50 znamena, ze transakcia este nezacala, 50 - rozbehla sa, >50 - prebehla a da sa robit vyuctovanie)
        /// </summary>
        public event ShowProgressEventHandler ShowProgress;


        /// <summary>
        /// Nastaví objekt zabezpečujúci komunikáciu s pokladňou GP pay
        /// </summary>
        /// <param name="paymentService"></param>
        public void SetCommServiceDriver(IGPPayPaymentService paymentService)
        {
            // Must be set before any request is sent; with no service, LowExecuteTransaction
            // throws PayNoApplicationAvailable.
            commService = paymentService;
        }

        /// <summary>
        /// Otestovanie funkčnosti zariadenia.
        /// </summary>
        /// <param name="situation">Situacia pre ktoru sa ma zariadenie otestovat. 0 - Beznej prevadzke (refrech), 1 - po zmene</param>
        /// <returns>True - zariadenie je funkčné, false - zariadenie alebo komunikačný port nie sú funkčné</returns>
        /// <exception cref="MessageException">Vnutorna chyba v drivery. Ak sa stale vracia exception o komunikacii skus refreshnut porty</exception>
        public bool TestDevice(int situation = 0)
        {
            // Runs before any terminal traffic; a licence warning is only logged and stored for
            // the next PayExecute result, while other licence errors propagate out of TestDevice.
            ValidMyLicense();
            Connect();

            try
            {
                // CheckLine is used as an interval in hours, so with CheckLine 4 a refresh call at
                // least four hours after the last full test triggers a new one; situation 1 forces
                // it.
                if (situation == 1 || lastFullTest.AddHours(config.CheckLine) < DateTime.Now)
                    fullTest = true;

                if (fullTest)
                {
                    // Gives the payment service ServiceStartWait minutes to come up; with 2 the
                    // 404 retries below go on for about two minutes.
                    var maxTimeForTest = DateTime.Now.AddMinutes(config.ServiceStartWait);
                    bool sleepAndTest = false;
                    do
                    {
                        sleepAndTest = false;

                        try
                        {
                            // LowCheckTerminalConfig handles all of its own exceptions, so this
                            // flag is set even when the read fails and it is not retried.
                            if (config.ReadConfig && !configReaded)
                            {
                                LowCheckTerminalConfig();
                                configReaded = true; // aj pri chybe, to raz stacilo
                            }
                            // A CheckLine of zero or less disables the link test, while the
                            // configuration read above can still happen.
                            if (config.CheckLine > 0)
                                LowLinkTest(false);
                        }
                        catch (MessageException error) when (error.ErrorCode == 404)
                        {
                            // A 404 comes from LowExecuteTransaction when the service did not
                            // answer in time; the loop retries every 2 seconds, and if the
                            // deadline passes the loop ends and the method still goes on to return
                            // true.
                            sleepAndTest = true;
                            Galviren.GlobalGalviren.ServerManager.LogAction(Resources.PayInfoRepeatWaitAnswer);
                            Thread.Sleep(2000); // 2 sekundy cakame a skusame znovu
                        }
                    }
                    while (sleepAndTest && DateTime.Now <= maxTimeForTest); // peridoicky skusame znovu, kym neuplynie cas cakania na start sluzby

                    // Any other exception from the link test leaves the loop before this point, so
                    // lastFullTest and fullTest stay unchanged and the next call tests again.
                    lastFullTest = DateTime.Now;
                    fullTest = false;
                }

                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Disconnect();
            }

        }

        private void Disconnect()
        {

        }

        private void Connect()
        {

        }

        /// <summary>
        /// Kontrola identity zariadenia po zmene portov
        /// </summary>
        public bool CheckPortIdentity(PortChangeEventArgs e)
        {
            return false; // netreba vyrabat == identifikator, postup robit vzdy            
        }

        /// <summary>
        /// Vstupné pripravy pre ovládač, nadviazanie komunikacie, nicoho nemente, len priprava pred spustenim
        /// </summary>
        public void InitDriver()
        {
            // nema nic
        }

        /// <summary>
        /// Informácie o zariadení ovládača
        /// </summary>
        public InfoDevice GetDeviceInfo()
        {
            // Created on first call and reused afterwards.
            infoDevice = infoDevice ?? new Galviren.InfoDevice(VersionDll.GetMyDllVersion(), string.Empty, string.Format("Onepos {0}", string.Empty), "GPAndrIntent");
            return infoDevice;
        }

        /// <summary>
        /// Uvoľní zdroje
        /// </summary>
        public void Dispose()
        {
            // Cancelling makes a pending LowExecuteTransaction end with a 404 MessageException;
            // when no request is running tokenSource is null and nothing happens.
            tokenSource?.Cancel();
        }


        /// <summary>
        /// Vykonanie transakcie, platba, vraatenie penazi, storno, rezervacia
        /// </summary>
        /// <param name="payData">Data pre transakciu a na výstup z peňažnej transakcie</param>        
        /// <returns>Data posielaný v Request, po transakcii doplnene o doplnujuce data z transakcie</returns>
        public PayData PayExecute(PayData payData)
        {
            // Any licence warning found here is stored in infoOdpoved and copied into the result
            // at the end of the method.
            ValidMyLicense();

            bool dbPrinted = false;

            try
            {
                // Reservation is rejected at once; the outer catch turns the MessageException into
                // a Declined result with ErrorNo 500.
                if (payData.PayMode is PayMode.Reservation)
                    throw new MessageException(Resources.PayReservationNotSupported);

                // v tomto drivery neni rezervacia podporovane


                Connect();

                // A cancel must name the host transaction id (uid) that it cancels.
                if (string.IsNullOrEmpty(payData.uid) && payData.PayMode is PayMode.Cancel)
                    throw new MessageException(Resources.PayNoTransactionId);

                // A status query finds its transaction only by taskid, so it cannot proceed
                // without one.
                if (string.IsNullOrEmpty(payData.taskid) && payData.PayMode is PayMode.GetState) // nemame referenciu na objekt z ktoreho to mame zaevidovat
                    throw new MessageException(Resources.PayNoTaskId);

                // A GetState call returns from here; the outer finally still runs, but the licence
                // warning merge and LogStat at the end do not.
                if (payData.PayMode is PayMode.GetState)
                {
                    // treba zistit stav ulohy a skoncit
                    return LowGetTransactionStatus(payData);
                }

                // A generated taskid is not added to actualTransactions, so only transactions
                // whose caller supplied a taskid can later be found by GetState.
                if (string.IsNullOrEmpty(payData.taskid))
                    payData.taskid = GetTransactionId();
                else
                {
                    // A repeated taskid returns the stored answer without contacting the terminal;
                    // an unanswered earlier entry is replaced by this request.
                    var existPayData = actualTransactions.FindById(payData.taskid);
                    if (existPayData != null)
                    {
                        if (existPayData.je_odpoved)
                            return existPayData;
                        else
                            actualTransactions.RemoveById(payData.taskid);
                    }
                    // The caller's own PayData object is stored, so a GetState query made while
                    // the terminal is working sees its fields as they get filled.
                    actualTransactions.Add(payData.taskid, payData); // aj pomerne dlhe trvajuce tranzakcie zaevidujeme na potrebujeme mat unikatne id a zaevidované
                }

                // 10 reports that the transaction has not started yet; 50 is reported only after a
                // response arrives.
                ShowProgressMethod(10);
                try
                {
                    TransactionResponse transactionResult = null;

                    try
                    {
                        // Cancel and Return have their own request builders; every other mode is
                        // sent as a payment.
                        if (payData.PayMode is PayMode.Cancel)
                        {
                            transactionResult = LowDoCancel(payData);
                        }
                        else if (payData.PayMode is PayMode.Return)
                        {
                            transactionResult = LowDoRefund(payData);
                        }
                        else
                        {
                            transactionResult = LowDoPayment(payData);
                        }
                    }
                    catch (Exception e)
                    {
                        // All exceptions from sending, including MessageExceptions such as a 404
                        // timeout or a currency name that Enum.Parse rejects, end up here as
                        // Failed with ErrorNo 450.
                        payData.odpoved = PayResult.Failed;
                        // An error type set earlier, such as Warning, is kept; only the default
                        // Information is raised to Error.
                        if (payData.ErrorType is TraceEventType.Information)
                            payData.ErrorType = TraceEventType.Error;
                        payData.ErrorNo = 450;
                        payData.ErrorMessage = e.Message ?? Resources.PayComunicationError;

                        if (GlobalGalviren.IsDebugMode)
                            Galviren.GlobalGalviren.ServerManager.LogAction(payData.ErrorMessage);

                        return payData;
                    }

                    // The LowDo methods return a response or throw, so a null result is handled as
                    // an interrupted transaction.
                    if (transactionResult != null)
                    {
                        ShowProgressMethod(50);
                        LowFillPayDataFromResponse(payData, transactionResult);
                    }
                    else if (payData.ErrorType is TraceEventType.Information)
                    {
                        // typicky sa sem casto dostane pri preruseni transakcie.
                        payData.ErrorType = TraceEventType.Error;
                        // An ErrorNo already set is kept; otherwise 404 marks the interruption.
                        payData.ErrorNo = payData.ErrorNo ?? 404;
                        if (string.IsNullOrEmpty(payData.ErrorMessage))
                            payData.ErrorMessage = string.Format(Resources.PayTransactionCanceled, -999);
                    }
                }
                finally
                {
                    // Resets the progress even when the inner catch returns early.
                    ShowProgressMethod(0);
                }

                Galviren.GlobalGalviren.ServerManager.LogAction(Resources.PayTransactionDone+" " + payData.ToString());
            }
            catch (MessageException error)
            {
                // Reached by MessageExceptions raised before sending (reservation, missing uid or
                // taskid) or while filling the response.
                payData.odpoved = PayResult.Declined;
                if (payData.ErrorType is TraceEventType.Information)
                    payData.ErrorType = TraceEventType.Error;
                // Unlike the error type, an existing ErrorNo is kept and 500 is only the default.
                payData.ErrorNo = payData.ErrorNo ?? 500;
                payData.ErrorMessage = (string.IsNullOrEmpty(error.Message) ? Resources.PayComunicationError : error.Message);

                return payData;
            }
            finally
            {
                Disconnect();
                ShowProgressMethod(0);

                // Queued merchant and customer receipts are printed on every exit path, including
                // the early returns above.
                PrintMessagesMerchant();
                PrintMessagesCustomer(dbPrinted);
            }

            // Copies a stored licence warning only into results still marked Information, then
            // clears it so it is reported once.
            if (payData.ErrorType is TraceEventType.Information && infoOdpoved != null)
            {
                payData.ErrorType = infoOdpoved.EventType;
                payData.ErrorNo = infoOdpoved.ErrorLevel;
                payData.ErrorMessage = infoOdpoved.Message;
                infoOdpoved = null;
            }

            // Only results that reach this line are passed to LogStat; the early returns skip it.
            GlobalGalviren.LogStat(payData);
            return payData;
        }

        /// <summary>
        /// priebeh vrátenia platby
        /// </summary>
        /// <param name="payData"></param>
        /// <returns></returns>
        private TransactionResponse LowDoRefund(PayData payData)
        {
            // Each request gets its own time-based id, which LowFillPayDataFromResponse later
            // checks against the response.
            actualTransactionID = GetTransactionId();

            // Refund request: paper printing is asked for unless customer printing is None, and
            // the currency is payData.mena or the configured default, parsed case-insensitively.
            TransactionRequest request = new()
            {
                Operation = Operation.CR,
                TransactionID = actualTransactionID,
                Control = config.PrintCustomer == PtcPrintCustomer.None ? 0 : Models.Control.PrintPaper,
                Language = config.UILanguage,
                Amount = payData.suma,
                CurrencyCode = Enum.Parse<CurrencyCode>(string.IsNullOrEmpty(payData.mena) ? config.CurrencyCode : payData.mena, true),
            };

            // The non-generic overload waits MaxWaitTransact seconds and does not throw on a
            // decline, so a declined refund comes back as a response.
            return LowExecuteTransaction(request);
        }

        /// <summary>
        /// Naplnenie dat transakcie z odpovede terminalu
        /// </summary>
        /// <param name="payData"></param>
        /// <param name="result"></param>
        private void LowFillPayDataFromResponse(PayData payData, TransactionResponse result)
        {
            // Result and terminal are copied before the checks so that a declined response still
            // carries them.
            payData.odpoved = result.Result;
            payData.terminal = result.TerminalID;
            // Falls back to the local time when the terminal sent no transaction time.
            payData.dat_vykonane = !string.IsNullOrEmpty(result.TransactionTimeValue) ? result.TransactionTime : DateTime.Now;

            // A non-zero result code stops here; Declined maps to ErrorNo 700 and any other
            // failure to 450, and no receipts are queued.
            if (result.Result != 0)
            {
                payData.ErrorType = TraceEventType.Error;
                payData.ErrorNo = result.Result == PayResult.Declined ? 700 : 450;
                payData.ErrorMessage = !string.IsNullOrEmpty(result.RespMessage) ? result.GetReasonDecline() : Resources.PayTransactionError;
                return;
            }

            // A response that echoes a different transaction id than the one sent is treated as
            // declined; the comparison is skipped when either id is empty.
            if (!string.IsNullOrEmpty(actualTransactionID) && !string.IsNullOrEmpty(result.TransactionId) && !actualTransactionID.Equals(result.TransactionId, StringComparison.InvariantCultureIgnoreCase))
            {
                payData.odpoved = PayResult.Declined;
                payData.ErrorType = TraceEventType.Error;
                payData.ErrorMessage = Resources.PayTransationIdNotEquals;
                return;
            }

            // A positive tip is stored and flagged as entered on the device; a missing or zero tip
            // resets tip to 0.
            if (result.Tip != null && result.Tip > 0)
            {
                payData.tip = result.Tip ?? 0;
                payData.tip_zariadenie = payData.tip > 0;
            }
            else
                payData.tip = 0;


            // On partial authorization, suma is replaced by the amount actually authorized. For
            // example, 20.00 requested and 15.00 authorized gives suma 15.00 and a warning. A
            // missing AmountAuthorized keeps the requested suma.
            if (result.AmountAuthorized != null && result.AmountAuthorized < payData.suma)
            {
                var infoChange = string.Format(Resources.PayTransactionDifferentAmount, result.AmountAuthorized ?? 0, payData.suma);
                GlobalGalviren.ServerManager.LogAction(infoChange);

                payData.ErrorType = TraceEventType.Warning;
                payData.ErrorMessage = infoChange;
            }
            // AmountAuthorized also replaces suma when it is equal or larger; only a smaller value
            // adds the warning above.
            payData.suma = result.AmountAuthorized ?? payData.suma;

            // The terminal sends a numeric currency code, which is stored as the name of the
            // matching CurrencyCode member.
            payData.mena = ((CurrencyCode)result.CurrencyCode).ToString();

            payData.uid = result.HostTransID;
            // Signature and PIN flags are true only for the exact value "Y".
            payData.podpis_kontrola = !string.IsNullOrEmpty(result.Signature) && result.Signature == "Y";

            payData.autorizacny_kod = result.AuthCode;

            payData.sekvencny_kod = result.SequenceNumber;
            payData.karta_znacka = result.CardBrand;
            payData.karta_cislo = result.MaskedPan;
            payData.pin = !string.IsNullOrEmpty(result.PinIndicator) && result.PinIndicator == "Y";
            payData.terminal = result.TerminalID;

            // For a cancel with no authorization code, one is taken from a HostTransID that starts
            // with "08" and is longer than 10 characters, using the 8 characters after the prefix;
            // "08ABCDEFGH12" gives "ABCDEFGH".
            if (payData.PayMode is PayMode.Cancel && string.IsNullOrEmpty(result.AuthCode) && string.IsNullOrEmpty(payData.autorizacny_kod))
                if (!string.IsNullOrEmpty(result.HostTransID) && result.HostTransID.StartsWith("08") && result.HostTransID.Length > 10)
                    payData.autorizacny_kod = result.HostTransID.Substring(2, 8);

            // Marking the answer lets a repeated PayExecute with the same taskid and GetState
            // return this object as the result.
            payData.je_odpoved = true;
            // Stored by uid so that a later cancel carrying only the uid can still be sent as a
            // void with full card details.
            approvedTransactions.Add(payData.uid, payData);

            // When true, an approved transaction gets a locally built receipt even if the terminal
            // sent one.
            var noHavePrintedFromDevice = (payData.odpoved == PayResult.Approved && config.PrintCustomerSimple);

            // The locally built receipt gets store details except when customer receipts are sent
            // (Send mode).
            Bill bill = null;
            if (!noHavePrintedFromDevice && !string.IsNullOrEmpty(result.CustomerReceipt))
                bill = result.CustomerReceipt.GetPrintBillPaper();
            else
                bill = payData.GetPrintBillPaper(true, (config.PrintCustomer != PtcPrintCustomer.Send ? new PayDataStore(config.StoreName, config.StoreAddress, config.StoreCity) : null));
            if (bill != null)
            {
                // payData.text is filled only when empty, so text already supplied by the caller
                // is kept.
                if (string.IsNullOrEmpty(payData.text))
                    payData.text = bill.BillToText(config.NormalLineLength, true);

                // In Send mode a customer receipt is queued for printing only for unapproved
                // results or for cancels and refunds.
                if (config.PrintCustomer == PtcPrintCustomer.Send)
                {
                    // pre reverzne? docasne zakazujeme, neviem co by s tym robil, ked bolo blbr tak sa zverzne aj tak
                    if (payData.odpoved != PayResult.Approved || (config.PrintCustomer == PtcPrintCustomer.Send && (payData.PayMode is PayMode.Cancel || payData.PayMode is PayMode.Return)))
                        printBillCustomer.Add(bill);
                }

                // In Device mode the customer receipt is always queued.
                if (config.PrintCustomer == PtcPrintCustomer.Device)
                    printBillCustomer.Add(bill);
            }

            // A merchant copy is queued only when merchant printing is on and target device codes
            // are configured; the terminal's merchant receipt is preferred over a locally built
            // one.
            if (config.PrintMerchant && !string.IsNullOrEmpty(config.PrintMerchantCodes))
            {
                bill = null;
                if (!string.IsNullOrEmpty(result.MerchantReceipt))
                    bill = result.MerchantReceipt.GetPrintBillPaper();
                else
                    bill = payData.GetPrintBillPaper(false, new PayDataStore(config.StoreName, config.StoreAddress, config.StoreCity));
                if (bill != null)
                    printBillMerchant.Add(bill);
            }
        }

        /// <summary>
        /// priebeh zrusenia
        /// </summary>
        /// <param name="payData"></param>
        /// <returns></returns>
        private TransactionResponse LowDoCancel(PayData payData)
        {
            // Chooses between a void, which needs the original card details, and a plain cancel by
            // host transaction id.
            TransactionResponse result = null;

            PayData existPayment = null;

            // ak pozname udaje o rusenej tranzakcii, zrusime ju cez Void (zrusenie realizovane pred nahratim dna).
            // inak robime normalne zrusenie
            if (CanBeCanceled(payData))
                existPayment = payData; // temp moze stacit to co mame
            else
            {
                // skusim este najst v docasnom bufferi
                existPayment = approvedTransactions.FindById(payData.uid);
                // CanBeCanceled returns false for null, so a uid that is not in the buffer also
                // leads to the plain cancel.
                if (!CanBeCanceled(existPayment))
                    existPayment = null;
            }

            if (existPayment != null)
            {
                // void
                actualTransactionID = GetTransactionId();

                // Void request built from the original transaction: date as yyMMdd, the last four
                // characters of the masked card number (the whole value if it is four or shorter),
                // and the absolute amount, so -10.00 is sent as 10.00.
                TransactionRequest request = new()
                {
                    Operation = Operation.CU,
                    TransactionID = actualTransactionID,
                    Control = config.PrintCustomer == PtcPrintCustomer.Device ? Models.Control.PrintPaper : 0,
                    Language = config.UILanguage,
                    HostTransID = existPayment.uid,
                    SequenceNumber = existPayment.sekvencny_kod,
                    OriginalDate = existPayment.dat_vykonane.ToString("yyMMdd"),
                    Last4PANnumber = existPayment.karta_cislo.Length > 4 ? existPayment.karta_cislo.Substring(existPayment.karta_cislo.Length - 4, 4) : existPayment.karta_cislo,
                    TerminalID = existPayment.terminal,
                    Amount = Math.Abs(payData.suma), // pri rovnakej sume davam nazto abs                    
                    CurrencyCode = Enum.Parse<CurrencyCode>(string.IsNullOrEmpty(payData.mena) ? config.CurrencyCode : payData.mena, true)
                };

                // Cancels wait 30 seconds instead of MaxWaitTransact seconds.
                result = LowExecuteTransaction(request, 30000); // pri cancel dame dlhsi cas
            }
            else
            {
                // zrusenie normalne
                actualTransactionID = GetTransactionId();

                // Plain cancel: only the host transaction id identifies the original payment, with
                // no amount or card data.
                TransactionRequest request = new()
                {
                    Operation = Operation.CC,
                    TransactionID = actualTransactionID,
                    Control = config.PrintCustomer == PtcPrintCustomer.None ? 0 : Models.Control.PrintPaper,
                    Language = config.UILanguage,
                    HostTransID = payData.uid
                };

                result = LowExecuteTransaction(request, 30000); // pri cancel dame dlhsi cas
            }

            return result;
        }

        /// <summary>
        /// True only when uid, terminal, sequence number and card number are all present and the
        /// execution time lies in the last 90 days and not in the future.
        /// </summary>
        private bool CanBeCanceled(PayData payData)
        {
            if (payData == null)
                return false;
            if (string.IsNullOrEmpty(payData.uid))
                return false;
            if (string.IsNullOrEmpty(payData.terminal))
                return false;
            if (string.IsNullOrEmpty(payData.sekvencny_kod))
                return false;
            if (string.IsNullOrEmpty(payData.karta_cislo))
                return false;
            if (payData.dat_vykonane < DateTime.Now.AddDays(-90) || payData.dat_vykonane > DateTime.Now)
                return false;
            return true;

        }


        /// <summary>
        /// priebeh platby
        /// </summary>
        /// <param name="payData"></param>
        /// <returns></returns>
        private TransactionResponse LowDoPayment(PayData payData)
        {
            // Payment request; paper printing and tip prompt are combined as bit flags, so Device
            // mode with AskForTip sets both.
            actualTransactionID = GetTransactionId();

            TransactionRequest request = new()
            {
                Operation = Operation.CP,
                TransactionID = actualTransactionID,
                Control = ((config.PrintCustomer == PtcPrintCustomer.Device ? Models.Control.PrintPaper : 0) | (config.AskForTip ? Models.Control.AskTip : 0)),
                Language = config.UILanguage,
                Amount = payData.suma,
                CurrencyCode = Enum.Parse<CurrencyCode>(string.IsNullOrEmpty(payData.mena) ? config.CurrencyCode : payData.mena, true)
            };

            // The reference is cut to its first 10 characters, so "ABCDEFGHIJKL" is sent as
            // "ABCDEFGHIJ".
            if (!string.IsNullOrEmpty(payData.referencia))
            {
                //Načítanné z PayData.referencia s maximálnou dĺžkou 10 znakov                
                request.InvNumber = payData.referencia.Length > 10 ? payData.referencia.Substring(0, 10) : payData.referencia;

            }

            return LowExecuteTransaction(request);
        }

        /// <summary>
        /// Signalizuje progress transakcie, od 50 sa da robit vyuctovanie
        /// </summary>
        /// <param name="progress"></param>
        private void ShowProgressMethod(int progress)
        {
            // Does nothing when no handler is attached.
            ShowProgress?.Invoke(progress);
        }

        /// <summary>
        /// Získanie informácií o prebiehajúcej tranzakcie
        /// </summary>
        /// <param name="payData">Data pre transakciu a na výstup z peňažnej transakcie</param>        
        /// <returns>Data posielaný v Request, po transakcii doplnene o doplnujuce data z transakcie</returns>
        private PayData LowGetTransactionStatus(PayData payData)
        {
            // ulozeny request sa hleda v pamati podla taskid
            PayData actualPay = actualTransactions.FindById(payData.taskid);

            // Unknown taskid: Declined with a Warning and ErrorNo 600, returned in the caller's
            // own object.
            if (actualPay == null)
            {
                payData.odpoved = PayResult.Declined;
                payData.ErrorType = TraceEventType.Warning;
                payData.ErrorNo = 600;
                payData.ErrorMessage = Resources.PayTransactionNotFound;
                return payData;
            }
            else if (!actualPay.je_odpoved && actualPay.ErrorType == TraceEventType.Information)
            {
                // cakame na odpoved od zariadenia
                payData.odpoved = PayResult.Declined;
                payData.ErrorType = TraceEventType.Warning;
                payData.ErrorNo = 500;
                payData.ErrorMessage = Resources.PayTransactionNoDeviceResponse;
                return payData;
            }
            // Otherwise the stored object itself is returned, whether it holds an answer or an
            // error.
            return actualPay;
        }

        /// <summary>
        /// Vykonanie dennej uzavierky
        /// </summary>
        /// <param name="onlySubTotal">True - medzisucet, len pocita, false - konecna uzavierka</param>        
        /// <returns>Informacie o dennej uzavierke a suhrn (aj nepovinny) na replikaciu</returns>
        /// <exception cref="MessageException"></exception>
        public DayReportInfo PayDayReport(bool onlySubTotal)
        {
            // The result starts as Information with no printed report; the method throws instead
            // of returning partial data.
            var result = new DayReportInfo();
            result.ClosedDay = DateTime.Now;
            result.ReportPrinted = false;
            result.RerortInfoText = string.Empty;
            result.ReportInfoType = TraceEventType.Information;

            try
            {
                Connect();

                // TS gives a subtotal and ZP the closing report; the log entry below labels them X
                // and Z.
                actualTransactionID = GetTransactionId();

                TransactionRequest request = new()
                {
                    Operation = onlySubTotal ? Operation.TS : Operation.ZP,
                    TransactionID = actualTransactionID,
                    Control = config.PrintCustomer == PtcPrintCustomer.None ? 0 : Models.Control.PrintPaper,
                    Language = config.UILanguage
                };
                // With checkResponseError true a non-approved answer throws a MessageException,
                // which is passed to the caller unchanged.
                var countersResult = LowExecuteTransaction<CountersResult>(request, true, 5000);

                FillReportData(result, countersResult);

                GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PayDayReportDone, onlySubTotal ? "X" : "Z"));
            }
            catch (MessageException)
            {
                throw;
            }
            catch (Exception error)
            {
                // Other exceptions are replaced by a generic MessageException; their details are
                // logged only in debug mode.
                if (GlobalGalviren.IsDebugMode)
                    GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PayDayReportErrorDesc, error));
                throw new MessageException(Resources.PayDayReportError);
            }
            finally
            {
                Disconnect();
            }

            return result;
        }

        /// <summary>
        /// Jednorazove nacitanie info o konfigurácii pokladne a informacie, ktore neidu nastaver, informuje o tomi ci prpadne aby sa zavolala autentizacia TMS
        /// </summary>
        /// <returns></returns>
        private void LowCheckTerminalConfig()
        {
            try
            {
                // Stays -1 if no response arrives; a response without ConfigState gives -2, so
                // only an explicit 0 starts the configuration download.
                int statusConfig = -1;

                Connect();

                actualTransactionID = GetTransactionId();

                TransactionRequest request = new()
                {
                    Operation = Operation.TG,
                    TransactionID = actualTransactionID,
                    Control = Models.Control.None,
                };
                // Any failure here, including a declined answer, is caught by the outer catch and
                // only logged in debug mode.
                var res = LowExecuteTransaction<ConfigResponse>(request, true, 5000);
                if (res != null)
                {
                    var info = string.Empty;
                    if (!string.IsNullOrEmpty(res.Tid))
                    {
                        info += ", " + string.Format(Resources.PayTid, res.Tid);
                        // Overwrites the configured terminal id, merchant id and serial number
                        // with the terminal's values.
                        config.TerminalID = res.Tid;
                    }
                    if (!string.IsNullOrEmpty(res.Mid))
                    {
                        info += ", " + string.Format(Resources.PayMid, res.Mid);
                        config.MerchantID = res.Mid;
                    }
                    if (!string.IsNullOrEmpty(res.SerialNumber))
                    {
                        info += ", " + string.Format(Resources.PaySN, res.SerialNumber);
                        config.SerialNo = res.SerialNumber;
                    }
                    // A positive active currency becomes the default used by later requests that
                    // have no currency of their own.
                    if (res.ActiveCurrency > 0)
                        config.CurrencyCode = ((CurrencyCode)res.ActiveCurrency).ToString();
                    if (!string.IsNullOrEmpty(res.SupportedLang))
                    {
                        // The UI language changes only when its name is not found in the supported
                        // list; the terminal's active language is taken, or the current one kept
                        // if none is sent.
                        if (res.SupportedLang.IndexOf(config.UILanguage.ToString(), StringComparison.InvariantCultureIgnoreCase) == -1)
                            config.UILanguage = res.ActiveLang ?? config.UILanguage;
                    }
                    if (!string.IsNullOrEmpty(res.HostEnv))
                    {
                        info += ", " + string.Format(Resources.PayEnv, res.HostEnv);
                    }
                    statusConfig = res.ConfigState ?? -2;
                    info += ", " + string.Format(Resources.PayState, statusConfig);

                    GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PaySetup, info));

                    if (statusConfig == 0)
                    {
                        // invalid - urobime neco s tym, tu sa vykonava TMS server proces, ktory zistuje ci stiahnut konfiguraciu, co ho nastavuje na 0 a nasledovne povinne autentikacia TMS serveru
                        // minimalne to zalogujeme

                        try
                        {
                            GlobalGalviren.ServerManager.LogAction(Resources.PayDownloadSetup);

                            // The download request reuses the transaction id of the configuration
                            // read.
                            request = new()
                            {
                                Operation = Operation.CM,
                                TransactionID = actualTransactionID
                            };
                            var res2 = LowExecuteTransaction<DownloadResponse>(request, true, 5000);
                            if (res2 != null)
                                GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PayDonwloadSetupExecute, res2.HostLastTmsCheckEnv));
                        }
                        catch (MessageException error)
                        {
                            // A failed download is logged only in debug mode and does not stop the
                            // configuration read.
                            if (GlobalGalviren.IsDebugMode)
                                GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PayDownloadSetupError, error));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (GlobalGalviren.IsDebugMode)
                    GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PayDownloadSetupErrorRead, exception));
            } finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Naplnenie dat reportu
        /// </summary>
        /// <param name="dayReportInfo"></param>
        /// <param name="result"></param>
        /// <exception cref="MessageException"></exception>
        private void FillReportData(DayReportInfo dayReportInfo, CountersResult result)
        {
            // Throws when there is no data at all; host counters take priority over terminal
            // counters.
            if (result == null || (result.HostCounters == null && result.TerminalCounters == null))
                throw new MessageException(Resources.PayDayReportNoData);

            var counters = result.HostCounters == null ? result.TerminalCounters : result.HostCounters;

            // Item names use the configured currency rather than one from the counters.
            var currency = config.CurrencyCode; // zatial nastavujem na to co mam v konfiguraku
                                                // dame pre predaj a nasledovne pre vratenie

            foreach (var i in counters)
            {
                // Each non-null record adds up to two items: a debit item counted as income and a
                // credit item not counted as income, each only when its amount is non-zero, so
                // DebitAmount 120 with CreditAmount 0 adds only the debit item.
                if (i == null)
                    continue;
                var recordId = i.RecordId;
                if (i.DebitAmount != 0)
                {
                    dayReportInfo.Items.Add(new DayReportItem()
                    {
                        RecordID = recordId,
                        Name = string.Format(Resources.PayDayReportDebit, currency),
                        Count = i.DebitCount,
                        Amount = i.DebitAmount,
                        InCome = true
                    });
                }
                if (i.CreditAmount != 0)
                {
                    dayReportInfo.Items.Add(new DayReportItem()
                    {
                        RecordID = recordId,
                        Name = string.Format(Resources.PayDayReportCredit, currency),
                        Count = i.CreditCount,
                        Amount = i.CreditAmount,
                        InCome = false
                    });
                }
            }

        }

        /// <summary>
        /// Vrátí unikatna identifikáciu transakcie (v rámci celého shiftu) s formatom MMddHHmmss
        /// </summary>
        /// <returns></returns>
        private string GetTransactionId()
        {
            // Ids have one-second resolution; when a call falls in the same second as the previous
            // id, the loop sleeps 200 ms and retries until the formatted time differs.
            var result = string.Empty;
            while (true)
            {
                result = DateTime.Now.ToString("MMddHHmmss");
                if (lastTransactionId.Equals(result, StringComparison.InvariantCultureIgnoreCase) == false)
                    break;

                Thread.Sleep(200);
            }
            // Only this instance's last id is compared, so separate driver instances can produce
            // the same id.
            lastTransactionId = result;
            return result;
        }

        private TransactionResponse LowExecuteTransaction(TransactionRequest request, int? timeoutMiliseconds = null)
        {
            // Transaction calls use MaxWaitTransact seconds (30 gives 30000 ms) unless a timeout
            // is passed, and do not throw on a decline so the caller can read the result code.
            return LowExecuteTransaction<TransactionResponse>(request, false, timeoutMiliseconds ?? config.MaxWaitTransact * 1000);
        }

        /// <summary>
        /// se priebehom zasielania a vrachania transakcie nadviazanie sa na komunikačný servis (aby sa neprerusila komunikácia pri vrátení z inej app)
        /// </summary>
        /// <param name="request">Data o požiadavke</param>
        /// <returns>Skonsruovaná odpoveď z platby</returns>
        /// <exception cref="MessageException"></exception>
        private T LowExecuteTransaction<T>(TransactionRequest request, bool checkResponseError = true, int timeoutMiliseconds = 5000)
        {

            try
            {

                // Checked before taking the lock, so a missing service fails at once.
                if (commService == null)
                    throw new MessageException(Properties.PayOneposResources.PayNoApplicationAvailable);

                // The lock keeps requests from interleaving and keeps tokenSource belonging to one
                // request at a time.
                lock (lockExecuteTransaction)
                {
                    // Null properties are left out of both the request JSON and the parsing of the
                    // reply; debug mode indents the JSON.
                    JsonSerializerSettings jsonSettings = new()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Formatting = GlobalGalviren.IsDebugMode ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None
                    };
                    var requestText = JsonConvert.SerializeObject(request, jsonSettings);

                    // The source cancels itself after the timeout, which ends the wait on the
                    // service task.
                    tokenSource = new CancellationTokenSource(timeoutMiliseconds);
                    var task = commService.PayIntentExecute(requestText, tokenSource.Token);
                    // Blocks until the service answers; a cancellation then comes out wrapped in
                    // an AggregateException, which the catch below unwraps.
                    var responseText = task.Result;
                    tokenSource = null;
                    // toto alternativne z xml neviem spravit a hadzat kompletnu kniznicu s xml, preto json, nie je to The best, ale funguje
                    T response = JsonConvert.DeserializeObject<T>(responseText, jsonSettings);
                    if (response == null)
                        throw new MessageException(Resources.PayUnknowResponse);

                    // Only responses derived from BaseResponse can be checked; a non-approved one
                    // throws with the terminal's message or a generic decline text.
                    if (checkResponseError && response is BaseResponse)
                    {
                        var baseResponse = response as BaseResponse;
                        if (baseResponse.Result != PayResult.Approved)
                            throw new MessageException(string.IsNullOrEmpty(baseResponse.RespMessage) ? Resources.PayUnknowDecline : baseResponse.RespMessage);
                    }

                    return response;
                }
            }
            catch (OperationCanceledException)
            {
                // Code 404 marks a timeout or cancellation; TestDevice retries on this code and
                // PayExecute reports it as a failure.
                throw new MessageException(Properties.PayOneposResources.PayNoReponse) { ErrorCode = 404 };
            }
            catch (Exception error)
            {
                // Covers the cancellation that task.Result wraps in an AggregateException; other
                // exceptions are rethrown unchanged.
                if (error.InnerException != null && error.InnerException is OperationCanceledException)
                    throw new MessageException(Properties.PayOneposResources.PayNoReponse) { ErrorCode = 404 };
                throw;
            }


        }


        /// <summary>
        /// Vykoná kontrolu linky
        /// </summary>        
        /// <exception cref="MessageException"></exception>
        private bool LowLinkTest(bool print = false)
        {
            try
            {
                Connect();

                // The link test always generates a new id but does not update actualTransactionID.
                TransactionRequest request = new()
                {
                    Operation = Operation.CL,
                    TransactionID = GetTransactionId(),
                    Control = (print ? Models.Control.PrintPaper : 0),
                    Language = config.UILanguage,
                };

                // A 5-second timeout, with no throw on decline, so the result is checked below.
                TransactionResponse response = LowExecuteTransaction(request, 5000);

                // A non-approved result with a decline reason throws that reason; one without a
                // reason throws the generic error below.
                if (response.Result != PayResult.Approved && !string.IsNullOrEmpty(response.GetReasonDecline()))
                    throw new MessageException(string.Format(Resources.PayLinkTestErrorDesc, response.GetReasonDecline()));

                Galviren.GlobalGalviren.ServerManager.LogAction(string.Format(Resources.PayLinkTestApproved, DateTime.Now));

                // When printing is requested, the merchant receipt is queued and then printed in
                // the finally block, even if the test fails.
                if (print && !string.IsNullOrEmpty(response.MerchantReceipt))
                    AddReceiptToPrint(response.MerchantReceipt, true);

                if (response.Result == PayResult.Approved)
                    return true;
                else
                    throw new MessageException(Resources.PayLinkTestError);
            }
            finally
            {
                Disconnect();
                if (print)
                    PrintMessagesMerchant();
            }
        }

        private void AddReceiptToPrint(string receipt, bool isMerchant)
        {
            // A receipt that cannot be turned into a Bill is dropped.
            Bill bill = receipt.GetPrintBillPaper();
            if (bill == null)
                return;
            if (isMerchant)
                printBillMerchant.Add(bill);
            else
                printBillCustomer.Add(bill);
        }


        /// <summary>
        /// Test linky s pokladnicou
        /// </summary>
        /// <returns></returns>
        public bool PayLinkTest()
        {
            return LowLinkTest(true);
        }

        /// <summary>
        /// Sprava na tlac
        /// </summary>
        List<Bill> printBillCustomer = new List<Bill>();

        /// <summary>
        /// Sprava na tlac
        /// </summary>
        List<Bill> printBillMerchant = new List<Bill>();


        /// <summary>
        /// Dovypocita kompletnu spravu na Tlac poslanu z pokladnice a posle ju na devicu ak nastal error pri vykonavani
        /// </summary>
        private bool PrintMessagesCustomer(bool doCustormerPrint)
        {
            // Customer receipts are printed only when some are queued, printing is not None and
            // target device codes are set; otherwise they stay queued.
            if (printBillCustomer.Count == 0)
                return false;

            if (config.PrintCustomer == PtcPrintCustomer.None || string.IsNullOrEmpty(config.PrintCustomerCodes))
                return false;

            return PrintMessageToDevice(printBillCustomer, config.PrintCustomerCodes);
        }

        private bool PrintMessageToDevice(List<Bill> bills, string deviceCodes)
        {
            var result = false;
            var deviceInfo = string.Empty;
            try
            {
                // Each bill is removed only after it has been sent, so if sending fails the
                // remaining bills, including the failing one, stay queued for the next flush.
                while (bills.Count > 0)
                {
                    var bill = bills[0];
                    deviceInfo = bill.DocumentName ?? bill.Guid;
                    GlobalGalviren.DoOnExternalDevice((c) => { c.SendBill(bill); }, deviceCodes);
                    // True when at least one bill was sent before any failure.
                    result = true;
                    bills.Remove(bill);
                }

            }
            catch (Exception error)
            {
                // The error is handled here and names the failing document and device codes, so
                // printing never throws to the caller.
                GlobalGalviren.HandleException(error, true, string.Format(Resources.PayPrintErrorDevice, deviceInfo, deviceCodes));
            }
            return result;
        }



        /// <summary>
        /// Dovypocita kompletnu spravu na Tlac poslanu z pokladnice a posle ju na devicu ak nastal error pri vykonavani
        /// </summary>
        private bool PrintMessagesMerchant()
        {
            // Merchant bills stay queued while merchant printing is off or no device codes are
            // set.
            if (printBillMerchant.Count == 0)
                return false;

            if (!config.PrintMerchant)
                return false;

            return (config.PrintMerchant && !string.IsNullOrEmpty(config.PrintMerchantCodes) && PrintMessageToDevice(printBillMerchant, config.PrintMerchantCodes));
        }

        /// <summary>
        /// Holds the first licence warning until a PayExecute result carries it; null when there is
        /// nothing to report.
        /// </summary>
        Answer infoOdpoved { get; set; }

        /// <summary>
        /// Validácia licencie
        /// </summary>
        private void ValidMyLicense()
        {

            // After one success or warning the licence is not checked again for this instance.
            if (isValidLicense)
                return;
            try
            {
                // Uses the configured TerminalID, which LowCheckTerminalConfig may later
                // overwrite.
                GlobalGalviren.LicensesManager.ValidLicenses(DeviceType.PAY_ONEPOS, config.TerminalID);

                isValidLicense = true;
            }
            catch (MessageException error) when (error.EventType is TraceEventType.Warning)
            {
                // A warning-level licence error still allows the driver to work; it is logged with
                // the device type description as prefix.
                var deviceInfo = GlobalGalviren.GetAtt<DescriptionAttribute>(DeviceType.PAY_ONEPOS, new DescriptionAttribute(string.Empty)).Description;
                GlobalGalviren.ServerManager.LogAction(deviceInfo + ": " + error.Message);
                // Only the first warning is kept until PayExecute reports it, with ErrorLevel 60.
                if (infoOdpoved == null)
                    infoOdpoved = new Answer() { Message = deviceInfo + ": " + error.Message, EventType = error.EventType, ErrorLevel = 60 };
                isValidLicense = true;
            }
        }




    }
}
