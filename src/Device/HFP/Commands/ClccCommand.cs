/*
 * Parses the lines of an AT+CLCC reply into one entry per listed call, each with its index,
 * direction, status, number and name.
 */
using System.Collections.Generic;
using System.Linq;
using Addin.Bluetooth.Device.HFP.Common;

namespace Addin.Bluetooth.Device.HFP.Commands
{
    public class ClccCommand
    {
        public ClccCommand(IEnumerable<string> lines) => Entries = lines.Select(line => new Entry(line)).ToList();

        public IReadOnlyList<Entry> Entries { get; }

        public override string ToString() => $"[{string.Join("; ", Entries)}]";

        public class Entry
        {
            // +CLCC: <idx>,<dir>,<stat>,<mode>,<mpty>[,"<number>",<type>[,<name>]]; the name may hold commas.
            public Entry(string line)
            {
                // The split stops at eight fields, so the eighth keeps all text after the seventh
                // comma, quotes included. For example, +CLCC: 1,1,4,0,0,"+15550123",129,"Smith,
                // Bob" gives the number +15550123 and the name "Smith, Bob" in its quotes.
                var fields = line.Substring(line.IndexOf(':') + 1).Split(new[] { ',' }, 8);
                Index = int.Parse(fields[0]);
                // A direction of 0 means outgoing and any other value means incoming.
                IsOutgoing = fields[1].Trim() == "0";
                // The number casts straight to the enum, so a value past the last member is kept
                // as a bare number.
                Status = (CallStatus)int.Parse(fields[2]);
                Number = fields.Length > 5 ? fields[5].Trim().Trim('"') : null;
                Name = fields.Length > 7 ? fields[7] : null;
            }

            public int Index { get; }
            public bool IsOutgoing { get; }
            public CallStatus Status { get; }
            public string Number { get; }
            public string Name { get; }

            public override string ToString() => $"{Index} {(IsOutgoing ? "out" : "in")} {Status} {Number} {Name}";
        }
    }
}
