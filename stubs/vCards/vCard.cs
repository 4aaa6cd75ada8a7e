// Stand-in for Thought.vCards, which is not served: reads the formatted name (FN) and the phone numbers (TEL).
using System;
using System.Collections.Generic;
using System.IO;

namespace Thought.vCards
{
    public class vCard
    {
        public vCard(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var colon = line.IndexOf(':');
                if (colon < 1) throw new FormatException("Not a vCard property: " + line);

                var name = line.Substring(0, colon).Split(';')[0].ToUpperInvariant();
                var value = line.Substring(colon + 1);
                if (name == "FN") FormattedName = value;
                else if (name == "TEL") Phones.Add(new vCardPhone(value));
            }
        }

        public string FormattedName { get; set; }
        public List<vCardPhone> Phones { get; } = new List<vCardPhone>();
    }

    public class vCardPhone
    {
        public vCardPhone(string fullNumber)
        {
            FullNumber = fullNumber;
        }

        public string FullNumber { get; set; }
    }
}
