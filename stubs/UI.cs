// Stand-in for the host program's settings UI types (namespace Galviren.UI): the base of a
// settings object, the grid's property order, its refresh event and the host's bank operations.
using System;

namespace Galviren.UI
{
    /// <summary>
    /// Base of the settings objects that the host binds its settings grid to.
    /// </summary>
    public abstract class BindableBase
    {
    }

    /// <summary>
    /// Position of a property in the host's settings grid.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OrderPropertyAttribute : Attribute
    {
        public OrderPropertyAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }

    public delegate void AfterRefreshHandler(object sender, EventArgs e);

    /// <summary>
    /// The host's bank operations, which a payment device may or may not offer.
    /// </summary>
    public enum Operation
    {
        COMMAND_BANK_SERV_LOGIN,
        COMMAND_BANK_SERV_STORNO,
        COMMAND_BANK_SERV_REPORT_APP,
        COMMAND_BANK_SERV_REPORT,
        COMMAND_BANK_SERV_SET_AMOUNT,
    }
}
