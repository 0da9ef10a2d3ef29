/*
 * Builds an application/x-www-form-urlencoded request body from key-value pairs by joining the
 * encoded pairs into one string, then storing it as a byte array encoded with Encoding.Default.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace CloudDataRecoveryService.Helpers
{
    /// <summary>
    /// Extends <see cref="ByteArrayContent"/>
    /// </summary>
    public class VeryLargeUrlEncodedContent : ByteArrayContent
    {
        public VeryLargeUrlEncodedContent(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> nameValueCollection)
            : base(GetContentByteArray(nameValueCollection))
        {
            this.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        }

        private static byte[] GetContentByteArray(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> nameValueCollection)
        {
            if (nameValueCollection == null)
            {
                throw new System.ArgumentNullException("nameValueCollection");
            }

            // Serialize the data.
            StringBuilder builder = new StringBuilder();

            foreach (var kvp in nameValueCollection)
            {
                // The ampersand goes only between pairs, so an empty collection yields an empty
                // body; pairs (a, 1) and (b, "x y") give "a=1&b=x+y".
                if (builder.Length > 0)
                {
                    builder.Append('&');
                }

                builder.Append(Encode(kvp.Key));
                builder.Append('=');
                builder.Append(Encode(kvp.Value));
            }

            // Encode as bytes.
            return Encoding.Default.GetBytes(builder.ToString());
        }

        private static string Encode(string data)
        {
            // A null or empty key or value becomes empty, so a pair with a null value serializes
            // as "key=".
            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            // Any "%20" left by UrlEncode is turned into "+", so spaces always travel as plus
            // signs.
            return System.Net.WebUtility.UrlEncode(data).Replace("%20", "+");
        }
    }
}
