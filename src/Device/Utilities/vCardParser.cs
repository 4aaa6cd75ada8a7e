/*
 * Cuts text into BEGIN:VCARD to END:VCARD blocks, matching case-insensitively and across lines,
 * and taking each block as short as possible. For each block it yields the raw text with the
 * parsed card, or with null where the vCard library throws FormatException. Parsing is lazy and
 * happens only as the caller iterates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Thought.vCards;

namespace Addin.Bluetooth.Device.Utilities
{
    public class vCardParser
    {
        private readonly string _data;

        public vCardParser(string data) => _data = data;

        public IEnumerable<Tuple<string, vCard>> GetVCards()
        {
            foreach (Match match in Regex.Matches(_data, "(?is)BEGIN:VCARD.*?END:VCARD"))
            {
                vCard card;
                try
                {
                    card = new vCard(new StringReader(match.Value));
                }
                catch (FormatException)
                {
                    card = null;
                }

                yield return Tuple.Create(match.Value, card);
            }
        }
    }
}
