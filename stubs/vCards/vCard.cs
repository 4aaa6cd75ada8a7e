// Stand-in for Thought.vCards (not served): reads FN and TEL.
using System;
using System.Collections.Generic;
using System.IO;

namespace Thought.vCards
{
    public class vCard
    {
        public vCard(TextReader input)
        {
            for (var line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                var colon = line.IndexOf(':');
                if (colon < 1 && line.Trim().Length > 0) throw new FormatException(line);

                // Unlike the library, this stub reads only FN and TEL.
                var name = line.Split(':', ';')[0].ToUpperInvariant();
                if (name == "FN") FormattedName = line.Substring(colon + 1);
                if (name == "TEL") Phones.Add(new vCardPhone { FullNumber = line.Substring(colon + 1) });
            }
        }

        public string FormattedName { get; set; }
        public List<vCardPhone> Phones { get; } = new List<vCardPhone>();
    }

    public class vCardPhone
    {
        public string FullNumber { get; set; }
    }
}
