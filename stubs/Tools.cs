// Stand-in for the host program's shared Tools library: the pieces this module calls, doing
// their work (a buffer of the last entries by id, reading a number, making and laying out bills).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galviren;
using Galviren.Models;

namespace Tools
{
    /// <summary>
    /// Keeps the last entries added, each under an id; the oldest goes once it holds more than
    /// its capacity. Adding an id again replaces the older entry.
    /// </summary>
    public class SlidingBuffer<T>
    {
        private readonly int capacity;

        private readonly List<KeyValuePair<string, T>> entries = new List<KeyValuePair<string, T>>();

        public SlidingBuffer(int capacity)
        {
            this.capacity = capacity;
        }

        public void Add(string id, T item)
        {
            lock (entries)
            {
                entries.RemoveAll(e => e.Key == id);
                entries.Add(new KeyValuePair<string, T>(id, item));
                if (entries.Count > capacity)
                    entries.RemoveAt(0);
            }
        }

        public T FindById(string id)
        {
            lock (entries)
            {
                return entries.FirstOrDefault(e => e.Key == id).Value;
            }
        }

        public void RemoveById(string id)
        {
            lock (entries)
            {
                entries.RemoveAll(e => e.Key == id);
            }
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// The whole number in the text, or 0 where it holds none.
        /// </summary>
        public static int ToInt(this string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }

        /// <summary>
        /// A bill of the receipt's lines, or null where the receipt holds no text.
        /// </summary>
        public static Bill GetPrintBillPaper(this string receipt)
        {
            if (string.IsNullOrWhiteSpace(receipt))
                return null;
            var bill = new Bill();
            bill.Lines.AddRange(receipt.Replace("\r\n", "\n").Split('\n'));
            return bill;
        }

        /// <summary>
        /// A bill built from the payment's data, headed by the store's name and address when given.
        /// </summary>
        public static Bill GetPrintBillPaper(this PayData payData, bool customerCopy, PayDataStore store)
        {
            var bill = new Bill { DocumentName = $"{payData.PayMode} {payData.uid ?? payData.taskid}" };
            if (store != null)
                bill.Lines.AddRange(new[] { store.Name, store.Address, store.City }.Where(l => !string.IsNullOrEmpty(l)));
            bill.Lines.Add(customerCopy ? "CUSTOMER COPY" : "MERCHANT COPY");
            bill.Lines.Add(payData.PayMode.ToString().ToUpperInvariant());
            bill.Lines.Add(string.Format(CultureInfo.InvariantCulture, "Amount: {0:0.00} {1}", payData.suma, payData.mena));
            if (payData.tip > 0)
                bill.Lines.Add(string.Format(CultureInfo.InvariantCulture, "Tip: {0:0.00} {1}", payData.tip, payData.mena));
            bill.Lines.Add($"Card: {payData.karta_znacka} {payData.karta_cislo}");
            bill.Lines.Add($"Auth code: {payData.autorizacny_kod}");
            bill.Lines.Add($"Terminal: {payData.terminal}");
            bill.Lines.Add(payData.dat_vykonane.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            bill.Lines.Add(payData.odpoved == PayResult.Approved ? "APPROVED" : $"{payData.odpoved.ToString().ToUpperInvariant()}: {payData.ErrorMessage}");
            return bill;
        }

        /// <summary>
        /// The bill's text with lines of at most lineLength characters: a longer line is wrapped
        /// onto the next, or cut where wrap is false.
        /// </summary>
        public static string BillToText(this Bill bill, int lineLength, bool wrap)
        {
            var lines = new List<string>();
            foreach (var line in bill.Lines)
            {
                var rest = line;
                while (rest.Length > lineLength && wrap)
                {
                    lines.Add(rest.Substring(0, lineLength));
                    rest = rest.Substring(lineLength);
                }
                lines.Add(rest.Length > lineLength ? rest.Substring(0, lineLength) : rest);
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}

namespace Tools.ComponentModel.Design
{
    /// <summary>
    /// An object whose property attributes the host's settings grid may change at run time.
    /// </summary>
    public interface IDynamicAttributeManager
    {
        DynamicAttributeManager DynamicAttributeManager { get; set; }
    }

    /// <summary>
    /// Holds the attributes changed at run time; this module changes none.
    /// </summary>
    public class DynamicAttributeManager
    {
    }
}
