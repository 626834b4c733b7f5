using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text;

namespace ComDLL.Protocols.Rtp
{
    /// <summary>
    /// Parses Rtp responses to certain "special functions" that do not follow the existing response formats
    /// </summary>
    public class SpecialFunctionResponseParser
    {
        public string Response
        {
            get;
            private set;
        }

        public Type[] ResponseCompoundTypes
        {
            get;
            private set;
        }

        public SpecialFunctionResponseParser( string response, Type[] responseCompoundTypes )
        {
            Response = response;
            ResponseCompoundTypes = responseCompoundTypes;
        }

        public object[] Parse()
        {
            // Only one leading "{" and one trailing "}" are stripped, so inner braces stay and
            // make the string fields stop at them.
            string cleaned = Regex.Replace( Response, @"(^{)|(}$)", string.Empty );

            StringBuilder pattern = new StringBuilder();
            // For types {int, string} the pattern is "(-?[0-9]+(?:\\.[0-9]+)?),([^{},]+)", matched
            // repeatedly, so each match is one compound value.
            for ( int i = 0; i < ResponseCompoundTypes.Length; i++ )
            {
                if ( ResponseCompoundTypes[i] == typeof( string ) )
                {
                    pattern.Append( "([^{},]+)" );
                }
                else
                {
                    // Every non-string type is matched as a number with an optional leading minus
                    // sign and an optional decimal part.
                    pattern.Append( "(-?[0-9]+(?:\\.[0-9]+)?)" );
                }

                if ( !( i == ResponseCompoundTypes.Length - 1 ) )
                {
                    pattern.Append( "," );
                }
            }

            Regex re = new Regex( pattern.ToString() );
            MatchCollection matches = re.Matches( cleaned );

            // No match yields an empty array rather than null.
            object[] result = new object[matches.Count];

            // Several types give one object[] per match with groups converted in order; a single
            // type gives the converted value itself.
            if ( ResponseCompoundTypes.Length > 1 )
            {
                for ( int i = 0; i < matches.Count; i++ )
                {
                    object[] tuple = new object[ResponseCompoundTypes.Length];
                    for ( int j = 0; j < ResponseCompoundTypes.Length; j++ )
                    {
                        tuple[j] = Convert.ChangeType( matches[i].Groups[j + 1].Value, ResponseCompoundTypes[j], CultureInfo.InvariantCulture );
                    }

                    result[i] = tuple;
                }
            }
            else
            {
                for ( int i = 0; i < matches.Count; i++ )
                {
                    result[i] = Convert.ChangeType( matches[i].Groups[0].Value, ResponseCompoundTypes[0], CultureInfo.InvariantCulture );
                }
            }

            return result;
        }
    }
}
