// Stand-in for the point-of-sale host program (namespace Galviren) that loads this device module.
// It holds only what the module calls: the global device events, the log, the licence check, the
// external devices and the types the host shares with its device modules. It is not the host.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Galviren.Models;
using Galviren.UI;

namespace Galviren
{
    /// <summary>
    /// The host's global services, as the device modules see them.
    /// </summary>
    public static class GlobalGalviren
    {
        public static GalvirenGlobalEvents GalvirenEvents { get; } = new GalvirenGlobalEvents();

        public static ServerManager ServerManager { get; } = new ServerManager();

        public static LicensesManager LicensesManager { get; } = new LicensesManager();

        public static bool IsDebugMode { get; set; }

        /// <summary>
        /// The host's external devices (printers and the like) by their code.
        /// </summary>
        public static Dictionary<string, IExternalDevice> ExternalDevices { get; } = new Dictionary<string, IExternalDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the action on each external device named in codes (separated by ',' or ';'). An
        /// unknown code throws before the action runs on any device.
        /// </summary>
        public static void DoOnExternalDevice(Action<IExternalDevice> action, string codes)
        {
            var devices = new List<IExternalDevice>();
            foreach (var code in codes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!ExternalDevices.TryGetValue(code, out var device))
                    throw new MessageException($"No external device with the code '{code}'.");
                devices.Add(device);
            }
            devices.ForEach(action);
        }

        public static void LogStat(PayData payData)
        {
            ServerManager.LogAction("Statistics: " + payData);
        }

        public static void HandleException(Exception error, bool showMessage, string message)
        {
            ServerManager.LogAction(message + " " + error.Message);
        }

        /// <summary>
        /// The attribute of type T on the enum member, else the default given.
        /// </summary>
        public static T GetAtt<T>(Enum value, T defaultValue) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>() ?? defaultValue;
        }
    }

    /// <summary>
    /// The host's log.
    /// </summary>
    public class ServerManager
    {
        public void LogAction(string text)
        {
            Console.WriteLine("[host log] " + text);
        }
    }

    /// <summary>
    /// Stand-in for the host's licence check. It always refuses: no licence can be had here.
    /// </summary>
    public class LicensesManager
    {
        public void ValidLicenses(DeviceType deviceType, string terminalId)
        {
            throw new MessageException($"Licence refused for {deviceType} (terminal '{terminalId}'): this host stand-in grants no licence.");
        }
    }

    /// <summary>
    /// The host's device events: the host raises them, and each device module fills in what
    /// belongs to it.
    /// </summary>
    public class GalvirenGlobalEvents
    {
        public event EventHandler<InitializeDeviceConfigArgs> InitializeDeviceConfig;

        public event EventHandler<InitDeviceArgs> InitDevice;

        public void OnInitializeDeviceConfig(InitializeDeviceConfigArgs e)
        {
            InitializeDeviceConfig?.Invoke(this, e);
        }

        public void OnInitDevice(InitDeviceArgs e)
        {
            InitDevice?.Invoke(this, e);
        }

        public class InitializeDeviceConfigArgs : EventArgs
        {
            public InitializeDeviceConfigArgs(DeviceType deviceType)
            {
                DeviceType = deviceType;
            }

            public DeviceType DeviceType { get; }

            public IConfigDevice ConfigDevice { get; set; }
        }

        public class InitDeviceArgs : EventArgs
        {
            public InitDeviceArgs(DeviceType deviceType, ConfigDevice configDevice)
            {
                DeviceType = deviceType;
                ConfigDevice = configDevice;
            }

            public DeviceType DeviceType { get; }

            public ConfigDevice ConfigDevice { get; }

            public IOutputDriver OutputDriver { get; set; }
        }
    }

    /// <summary>
    /// The host's record of one configured device, holding the module's own settings object.
    /// </summary>
    public class ConfigDevice
    {
        public ConfigDevice(IConfigDevice configDeviceInternal)
        {
            ConfigDeviceInternal = configDeviceInternal;
        }

        public IConfigDevice ConfigDeviceInternal { get; }
    }

    public enum DeviceType
    {
        [Description("Onepos payment terminal")]
        PAY_ONEPOS,
    }

    /// <summary>
    /// A device module's settings, as the host uses them.
    /// </summary>
    public interface IConfigDevice
    {
        string GetVersion();

        bool IsPossible(Operation operation);

        event AfterRefreshHandler AfterRefresh;

        void SetConfigurationMode();

        void Refresh();
    }

    /// <summary>
    /// A device driver, as the host uses it.
    /// </summary>
    public interface IOutputDriver
    {
        event DeviceState4.ChangeStateHandler ChangeState;

        bool TestDevice(int situation = 0);

        bool CheckPortIdentity(PortChangeEventArgs e);

        void InitDriver();

        InfoDevice GetDeviceInfo();
    }

    /// <summary>
    /// A payment terminal driver, as the host uses it.
    /// </summary>
    public interface ITerminal
    {
        event ShowProgressEventHandler ShowProgress;

        void SetCommServiceDriver(IGPPayPaymentService paymentService);

        PayData PayExecute(PayData payData);

        DayReportInfo PayDayReport(bool onlySubTotal);

        bool PayLinkTest();
    }

    /// <summary>
    /// The channel to the terminal's payment app: sends a request's JSON and gives the answer's JSON.
    /// </summary>
    public interface IGPPayPaymentService
    {
        Task<string> PayIntentExecute(string requestJson, CancellationToken token);
    }

    /// <summary>
    /// One of the host's external devices, such as a printer.
    /// </summary>
    public interface IExternalDevice
    {
        void SendBill(Bill bill);
    }

    public class InfoDevice
    {
        public InfoDevice(string version, string serialNumber, string name, string connectionType)
        {
            Version = version;
            SerialNumber = serialNumber;
            Name = name;
            ConnectionType = connectionType;
        }

        public string Version { get; }

        public string SerialNumber { get; }

        public string Name { get; }

        public string ConnectionType { get; }
    }

    /// <summary>
    /// Result of a payment; the terminal's numeric result maps onto it, 0 being approved.
    /// </summary>
    public enum PayResult
    {
        Approved = 0,
        Declined = 1,
        Failed = 2,
    }

    /// <summary>
    /// An error meant for the user, with an error code and a severity.
    /// </summary>
    public class MessageException : Exception
    {
        public MessageException(string message) : base(message)
        {
        }

        public int ErrorCode { get; set; }

        public TraceEventType EventType { get; set; } = TraceEventType.Error;
    }

    public static class DeviceState4
    {
        public delegate void ChangeStateHandler(object sender, EventArgs e);
    }

    public delegate void ShowProgressEventHandler(int progress);

    public class PortChangeEventArgs : EventArgs
    {
    }

    public static class VersionDll
    {
        /// <summary>
        /// The version of the assembly that calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMyDllVersion()
        {
            return Assembly.GetCallingAssembly().GetName().Version.ToString();
        }
    }
}

namespace Galviren.Core
{
    /// <summary>
    /// The country the host is set up for.
    /// </summary>
    public static class Country
    {
        public static bool IsCZ { get; set; } = true;
    }
}
