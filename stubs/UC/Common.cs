// Stand-in for the host client's SDK (not served): logging, analytics, extensions, contacts and numbers.
using System;
using System.Collections.Generic;
using System.Text;
using UC.Common.Contacts;
using UC.Common.Logging;

namespace UC.Common
{
    public class DialingEndpoint
    {
    }
}

namespace UC.Common.Core
{
    public class PreparedNumber
    {
        public PreparedNumber(string dialString)
        {
            DialString = dialString;
        }

        public string DialString { get; }
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo(string number, string name, string email = null)
        {
            Number = number;
            Name = name;
        }

        public string Number { get; }
        public string Name { get; }

        public override string ToString() => $"{Name} <{Number}>";
    }
}

namespace UC.Common.Conversation
{
    public class Contact : ContactInfo
    {
        public Contact(ContactInfo info) : base(info.Number, info.Name)
        {
        }
    }
}

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string RemoveSpaces(this string s) => s.Replace(" ", string.Empty);

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key, TValue defaultValue)
        {
            return d.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}

namespace UC.Common.Analytics
{
    public class Analyst
    {
        public static Analyst Current { get; } = new Analyst();

        public void TrackEvent(string name) => Logger.Trace("analytics event: " + name);
    }
}

namespace UC.Common.Logging
{
    public enum DataDirection
    {
        Read, Write
    }

    public static class Logger
    {
        public static void Trace(string message) => Write("TRACE", message);
        public static void Debug(string message) => Write("DEBUG", message);
        public static void Exception(Exception ex) => Write("ERROR", ex.ToString());

        internal static void Write(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }
    }

    public static class DataLogger
    {
        public static void Log(string source, DataDirection direction, byte[] data, Encoding encoding)
        {
            Logger.Write("DATA", $"{source} {direction}: {encoding.GetString(data).Replace("\r", "\\r").Replace("\n", "\\n")}");
        }
    }
}
