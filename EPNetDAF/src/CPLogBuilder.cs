/*
 * Builds one log record in a StringBuilder as fields separated by the single byte 0x1E, with 0x1A
 * filling each field that has no value. AddHeader writes a fixed header of twenty-one fields, each
 * followed by a separator. AddBody then appends the caller's fields joined by separators, so the
 * header must be written first, and the body's last field has no trailing separator.
 */
using System.Collections.Generic;
using System.Text;

using ValteTra.Helper;

namespace EPNetDAF
{
    public static class CPLogBuilder
    {
        private static readonly byte LogSeparatorChar = 0x1E;
        private static readonly byte LogSubstitutionChar = 0x1A;
        /// <summary>
        /// Both bytes are below 0x80, so UTF-8 decoding yields a one-character string for each.
        /// </summary>
        private static readonly string LogSeparator = Encoding.UTF8.GetString(new byte[] { LogSeparatorChar });
        private static readonly string LogSubstitution = Encoding.UTF8.GetString(new byte[] { LogSubstitutionChar });

        public static void AddString(this StringBuilder sb, string str, bool separator = true)
        {
            sb.Append(str);
            if(separator) sb.Append(LogSeparator);
        }

        /// <summary>
        /// Field order is fixed. eventId is field 1 and eventTypeString field 10. The severity's
        /// string attribute is field 13, so High writes "3". The product name and description are
        /// fields 14 and 15, and fields 16 to 21 are all substitutions.
        /// </summary>
        public static void AddHeader(this StringBuilder sb, string eventId, string eventTypeString,
        LogConvertorSeverity severity, string productName, string productDescription)
        {
            AddString(sb, eventId);
            AddSubstitution(sb);	//PartnerCustomerString
            AddSubstitution(sb);	//LoggerMgmtServerHostname
            AddSubstitution(sb);	//TerminalID
            AddSubstitution(sb);	//LoginID
            AddSubstitution(sb);	//LogMessageID
            AddSubstitution(sb);	//LoggerHostname
            AddSubstitution(sb);	//LoggerIPAddress
            AddSubstitution(sb);	//LoggedDateTime
            AddString(sb, eventTypeString);
            AddSubstitution(sb);	//EventSubtype
            AddSubstitution(sb);	//Direction
            AddString(sb, severity.GetEnumStringAttribute());
            AddString(sb, productName);
            AddString(sb, productDescription);
            AddSubstitution(sb);	//UserDefinedServiceName
            AddSubstitution(sb);	//StreamDirection
            AddSubstitution(sb);	//UserDefinedSeverity
            AddSubstitution(sb);	//EventCode
            AddSubstitution(sb);	//EventCategory
            AddSubstitution(sb);	//ProxyIPAddress	
        }

        public static void AddBody(this StringBuilder sb, IEnumerable<string> userSpecificData)
        {
            // An empty sequence appends nothing, so the record ends with the header's trailing
            // separator.
            sb.Append(string.Join(LogSeparator, userSpecificData));
        }


        private static void AddSubstitution(this StringBuilder sb)
        {
            sb.Append(LogSubstitution);
            sb.Append(LogSeparator);
        }
    }
}
