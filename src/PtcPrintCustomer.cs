using System.Runtime.InteropServices;

namespace Galviren.Devices.PayOnepos
{
    /// <summary>
    /// Chooses who produces the customer copy of the receipt; values are stored as integers, so
    /// keep existing numbers stable.
    /// </summary>
    [ComVisible(false)]
    public enum PtcPrintCustomer
    {
        /// <summary>
        /// Only payment terminal print customer copy
        /// </summary>
        [LocalizedDescription("PayTermPtcPrintCustomerNone", typeof(Properties.PayOneposResources))]
        None = 0,

        /// <summary>
        /// Payment terminal print customer copy
        /// </summary>
        [LocalizedDescription("PayTermPtcPrintCustomerDevice", typeof(Properties.PayOneposResources))]
        Device = 1,

        /// <summary>
        /// System send customer copy to print
        /// </summary>
        [LocalizedDescription("PayTermPtcPrintCustomerSend", typeof(Properties.PayOneposResources))]
        Send = 2,
    }
}
