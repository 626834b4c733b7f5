using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ComDLL.Device.DeviceErrors
{
    /// <summary>
    /// Parses the reply of DORBETEC.ERROR_GetLastErrors, a compound list such as
    /// {{code,timestamp,"name",state,loggerId,short,extended,long,project,strip,control},{...}}.
    /// </summary>
    public class DeviceErrorParser
    {
        /// <summary>
        /// Innermost braces; a quoted name may hold braces and commas.
        /// </summary>
        private static readonly Regex EntryRegex = new Regex("\\{((?:[^{}\"]|\"[^\"]*\")*)\\}");

        /// <summary>
        /// One DeviceError per entry, in the order of the reply. A reply without entries gives an
        /// empty list.
        /// </summary>
        public List<DeviceError> GetErrorsListFromStringData(string data)
        {
            List<DeviceError> errors = new List<DeviceError>();

            foreach (Match match in EntryRegex.Matches(data))
            {
                if (match.Groups[1].Value.Trim().Length == 0)
                {
                    continue;
                }

                List<string> fields = SplitFields(match.Groups[1].Value);
                errors.Add(new DeviceError(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6], fields[7], fields[8], fields[9], fields[10]));
            }

            return errors;
        }

        /// <summary>
        /// Splits at the commas outside quotes and trims each field.
        /// </summary>
        private static List<string> SplitFields(string entry)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;

            foreach (char c in entry)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }

                if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString().Trim());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString().Trim());

            return fields;
        }
    }
}
