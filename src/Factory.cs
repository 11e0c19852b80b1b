// ReSharper disable once CheckNamespace
namespace Galviren.Devices.PayOnepos
{
    public class Factory
    {
        /// <summary>
        /// Must run before devices are set up so that both handlers are attached to the global
        /// events. Each handler fills in its result only when no earlier handler already did.
        /// </summary>
        public static void Init()
        {
            GlobalGalviren.GalvirenEvents.InitDevice += GalvirenEvents_InitDevice;
            GlobalGalviren.GalvirenEvents.InitializeDeviceConfig += GalvirenEvents_InitializeDeviceConfig;
        }

        internal static void GalvirenEvents_InitializeDeviceConfig(object sender, GalvirenGlobalEvents.InitializeDeviceConfigArgs e)
        {
            var configDevice = e.ConfigDevice;
            var deviceType = e.DeviceType;

            if (configDevice != null)
            {
                return;
            }

            // Only PAY_ONEPOS gets a new ConfigPayOnepos. A ConfigDevice already supplied by
            // another handler, or any other device type, leaves the args untouched.
            switch (deviceType)
            {
                case DeviceType.PAY_ONEPOS:
                    configDevice = new ConfigPayOnepos();
                    break;
                default:
                    return;
            }

            if (configDevice != null)
            {
                e.ConfigDevice = configDevice;
            }
        }

        internal static void GalvirenEvents_InitDevice(object sender, GalvirenGlobalEvents.InitDeviceArgs e)
        {
            var configDevice = e.ConfigDevice;
            var deviceType = e.DeviceType;
            var deviceDriver = e.OutputDriver;

            if (deviceDriver != null)
            {
                return;
            }

            switch (deviceType)
            {
                case DeviceType.PAY_ONEPOS:
                    // For PAY_ONEPOS the args must already carry a config, because its
                    // ConfigDeviceInternal is handed to the new driver. A null config throws here.
                    deviceDriver = new PayOneposDriver(configDevice.ConfigDeviceInternal);
                    break;
                default:
                    return;
            }

            if (deviceDriver != null)
            {
                e.OutputDriver = deviceDriver;
            }
        }
    }
}
