using System;
using Galviren;
using Galviren.Devices.PayOnepos;
using Galviren.Models;
using Stubs;

namespace PayOnepos.Example
{
    /// <summary>
    /// Does the host's part for the PAY_ONEPOS module, with the terminal and printer stand-ins.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Factory.Init();

            var configArgs = new GalvirenGlobalEvents.InitializeDeviceConfigArgs(DeviceType.PAY_ONEPOS);
            GlobalGalviren.GalvirenEvents.OnInitializeDeviceConfig(configArgs);
            // A null ConfigDevice passes this cast and fails on the next line; a settings object
            // of any other type throws InvalidCastException here.
            var config = (ConfigPayOnepos)configArgs.ConfigDevice;
            config.PrintMerchantCodes = "PRN1";
            config.PrintCustomerCodes = "PRN1";

            var deviceArgs = new GalvirenGlobalEvents.InitDeviceArgs(DeviceType.PAY_ONEPOS, new ConfigDevice(config));
            GlobalGalviren.GalvirenEvents.OnInitDevice(deviceArgs);
            var driver = deviceArgs.OutputDriver;
            var terminal = (ITerminal)driver;
            // The terminal's currency code 203 is the numeric code for CZK, which matches the
            // currency of the payment below.
            terminal.SetCommServiceDriver(new PaymentTerminal("T1000001", "M100000001", "SN1000001", 203));
            GlobalGalviren.ExternalDevices["PRN1"] = new Printer(Console.Out);

            var info = driver.GetDeviceInfo();
            Console.WriteLine($"Device info: {info.Name}, version {info.Version}, connection {info.ConnectionType}");
            Console.WriteLine($"Link test: {(terminal.PayLinkTest() ? "approved" : "not approved")}");
            Run("Device test", () => driver.TestDevice(1));
            Run("Payment", () => terminal.PayExecute(new PayData { taskid = "1", suma = 125.50m, mena = "CZK", referencia = "INV-1" }));

            var report = terminal.PayDayReport(true);
            Console.WriteLine($"X report of {report.ClosedDay:dd.MM.yyyy HH:mm}: {report.Items.Count} lines");
            foreach (var item in report.Items)
                Console.WriteLine($"  {item.Name}: {item.Count} x, {item.Amount} ({(item.InCome ? "income" : "outgoing")})");
        }

        /// <summary>
        /// Only MessageException is caught and printed as a refusal; any other exception ends Main.
        /// The result is boxed as object, so the bool from TestDevice prints as True or False.
        /// </summary>
        private static void Run(string job, Func<object> call)
        {
            try
            {
                Console.WriteLine($"{job}: {call()}");
            }
            catch (MessageException error)
            {
                Console.WriteLine($"{job} refused: {error.Message}");
            }
        }
    }
}
