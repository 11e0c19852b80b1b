// Stand-in for a receipt printer among the host's external devices: it writes out each bill it is
// sent and keeps it.
using System.Collections.Generic;
using System.IO;
using Galviren;
using Galviren.Models;
using Tools;

namespace Stubs
{
    public class Printer : IExternalDevice
    {
        private readonly TextWriter output;

        public Printer(TextWriter output)
        {
            this.output = output;
        }

        public List<Bill> Bills { get; } = new List<Bill>();

        public void SendBill(Bill bill)
        {
            Bills.Add(bill);
            output.WriteLine("---- printed ----");
            output.WriteLine(bill.BillToText(40, true));
            output.WriteLine("-----------------");
        }
    }
}
