using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Galviren;
using Galviren.Devices.PayOnepos;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

// The driver's transaction buffers and the host's devices are shared, static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayOnepos.Tests
{
    /// <summary>
    /// Joins the module as the host does: Factory.Init(), the two device events, then the channel
    /// to the terminal.
    /// </summary>
    internal static class Harness
    {
        static Harness()
        {
            Factory.Init();
        }

        public static ConfigPayOnepos NewConfig()
        {
            var args = new GalvirenGlobalEvents.InitializeDeviceConfigArgs(DeviceType.PAY_ONEPOS);
            GlobalGalviren.GalvirenEvents.OnInitializeDeviceConfig(args);
            var config = (ConfigPayOnepos)args.ConfigDevice;
            config.MaxWaitTransact = 5;
            config.ServiceStartWait = 0;
            return config;
        }

        public static PayOneposDriver NewDriver(ConfigPayOnepos config)
        {
            var args = new GalvirenGlobalEvents.InitDeviceArgs(DeviceType.PAY_ONEPOS, new ConfigDevice(config));
            GlobalGalviren.GalvirenEvents.OnInitDevice(args);
            return (PayOneposDriver)args.OutputDriver;
        }

        /// <summary>
        /// A driver on the given terminal, its licence marked as already validated unless asked
        /// not to.
        /// </summary>
        public static PayOneposDriver Start(IGPPayPaymentService terminal, ConfigPayOnepos config = null, bool licensed = true)
        {
            var driver = NewDriver(config ?? NewConfig());
            ((ITerminal)driver).SetCommServiceDriver(terminal);
            if (licensed)
                typeof(PayOneposDriver).GetField("isValidLicense", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, true);
            return driver;
        }

        public static PaymentTerminal NewTerminal() => new PaymentTerminal("T0000042", "M000000042", "SN42", 203);

        /// <summary>
        /// A printer registered under a new code, which the setup puts into the configuration.
        /// </summary>
        public static Printer NewPrinter(out string code)
        {
            code = "PRN" + Guid.NewGuid().ToString("N");
            var printer = new Printer(TextWriter.Null);
            GlobalGalviren.ExternalDevices[code] = printer;
            return printer;
        }

        public static string NewTaskId() => Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// The tests' own terminal: answers each request through the given function (the real
    /// stand-in by default) and keeps the requests it was sent.
    /// </summary>
    internal class FakeTerminal : IGPPayPaymentService
    {
        private readonly Func<JObject, CancellationToken, Task<string>> answer;

        public FakeTerminal(Func<JObject, CancellationToken, Task<string>> answer)
        {
            this.answer = answer;
        }

        public FakeTerminal(Func<JObject, JObject> answer) : this((request, token) => Task.FromResult(answer(request).ToString()))
        {
        }

        public FakeTerminal(PaymentTerminal terminal) : this((request, token) => terminal.PayIntentExecute(request.ToString(), token))
        {
        }

        /// <summary>
        /// Never answers: the request ends when its token is cancelled.
        /// </summary>
        public static FakeTerminal Silent() => new FakeTerminal(async (request, token) =>
        {
            await Task.Delay(Timeout.Infinite, token);
            return null;
        });

        /// <summary>
        /// An approved answer to the request, with the fields given.
        /// </summary>
        public static JObject Approved(JObject request, object fields = null)
        {
            var result = new JObject { ["TransactionID"] = request["TransactionID"], ["Result"] = 0, ["CurrencyCode"] = 203 };
            if (fields != null)
                result.Merge(JObject.FromObject(fields));
            return result;
        }

        public List<JObject> Requests { get; } = new List<JObject>();

        public Task<string> PayIntentExecute(string requestJson, CancellationToken token)
        {
            var request = JObject.Parse(requestJson);
            lock (Requests)
                Requests.Add(request);
            return answer(request, token);
        }
    }
}
