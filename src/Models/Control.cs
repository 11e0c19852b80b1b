using System;

namespace Galviren.Devices.PayOnepos.Models
{
    /// <summary>
    /// Bit settings to control how a transaction is processed. Multiple bits could be specified using addition and subtraction operators.
    /// </summary>
    [Flags]
    internal enum Control
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Transaction receipt will be printed by the terminal.
        /// </summary>
        PrintPaper = 2,

        /// <summary>
        /// Transaction receipt won't be printed by the terminal.
        /// </summary>
        DontSendPrintPaper = 8,

        /// <summary>
        /// User will enter tip to the transaction.
        /// </summary>
        AskTip = 32
    }
}
