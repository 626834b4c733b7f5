using System;
using System.Text;

namespace ComDLL.Util
{
    public static class StringUtils
    {
        /// <summary>
        /// Decodes Base64 text into a string in code page 1252, the encoding the RTP layers use
        /// for text.
        /// </summary>
        public static string Base64Decode(string base64)
        {
            return Encoding.GetEncoding(1252).GetString(Convert.FromBase64String(base64));
        }
    }
}
