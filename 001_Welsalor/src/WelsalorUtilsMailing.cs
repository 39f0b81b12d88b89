/*
 * Declares the MODE enum and shared helpers: a WebClient subclass with a longer request timeout,
 * JSON deserialisation that swallows errors, a SHA-512 hex hash, and string cleaners that remove
 * non-word characters, strip HTML tags and cut out the content of the body element. Each helper is
 * a stateless static method, apart from the WebClient override.
 */
using Newtonsoft.Json;
using System;
using System.Net;
namespace Welsalor
{
    public enum MODE { SMTP, DB, API, GRAPHAPI };
}
namespace Welsalor.Helpers
{
    using System;
    using System.Data;
    using System.Data.SqlTypes;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Welsalor.Models;
    using Newtonsoft.Json;

    /// <summary>
    /// Util for MyWebClient
    /// </summary>
    internal class MyWebClient : WebClient
    {
        /// <summary>
        /// Every request made by this client waits up to 120 000 ms, that is two minutes, before
        /// timing out.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 120 * 1000; // timeout in milliseconds (ms)
            return w;
        }
    }

    public static class WelsalorUtilsMailing
    {
        public static class ObjectUtils
        {
            /// <summary>
            /// Deserialises to object.
            /// </summary>
            /// <typeparam name="T"></typeparam>
            /// <param name="data">The data in json form.</param>
            /// <returns>The desired object</returns>
            public static T DeserializeToObject<T>(string data)
            {
                // Null input gives default(T), which is null for reference types. Parsing errors
                // are written to the console and also give default(T), so callers cannot tell bad
                // JSON from null input.
                var retObj = default(T);
                if (data == null)
                {
                    return retObj;
                }

                try
                {

                    // Uses DataContractJsonSerializer, not Newtonsoft.Json, so T's data contract
                    // attributes control the mapping.
                    var serializer = new DataContractJsonSerializer(typeof(T));

                    using (var dataStream = data.ToStream())
                    {
                        retObj = (T)serializer.ReadObject(dataStream);
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }

                return retObj;
            }


        }

        public static class CryptoUtils
        {
            /// <summary>
            /// Compute Sha512Hash.
            /// </summary>
            /// <param name="rawData">The raw data.</param>
            /// <returns>The sha512Hash of the data.</returns>
            public static string ComputeSha512Hash(string rawData)
            {
                // Empty strings are rejected with the same ArgumentNullException as null.
                if (string.IsNullOrEmpty(rawData))
                {
                    throw new ArgumentNullException();
                }

                byte[] rawDataInbytes = Encoding.UTF8.GetBytes(rawData);
                using (SHA512 sha512 = SHA512.Create())
                {
                    byte[] hash = sha512.ComputeHash(rawDataInbytes);

                    var sb = new StringBuilder();
                    // SHA-512 yields 64 bytes, and "x2" turns each into two lowercase hex digits,
                    // so the result is always 128 characters.
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("x2"));
                    }

                    return sb.ToString();
                }
            }
        }

        public static class MessageUtils
        {
            public static string GetAlphaNumericString(string input)
            {
                if (input is not null)
                {
                    
                    // Removes everything except ASCII letters, digits and underscore, so "a-b
                    // c_1!" becomes "abc_1". Null is returned unchanged.
                    Regex rgx = new Regex("[^a-zA-Z0-9_]");
                    return rgx.Replace(input, "");
                }

                return input;
            }

            /// <summary>
            /// source must not be null. The output is never longer than the input, so a buffer of
            /// source.Length is enough. Entities such as &amp;amp; are left as they are.
            /// </summary>
            public static string StripHtmlTags(string source)
            {
                char[] array = new char[source.Length];
                int arrayIndex = 0;
                bool inside = false;

                foreach (char let in source)
                {
                    if (let == '<')
                    {
                        inside = true;
                        continue;
                    }

                    // A '>' outside any tag is also dropped, so "<b>Hi</b> 3 > 2" becomes "Hi 3
                    // 2".
                    if (let == '>')
                    {
                        inside = false;
                        continue;
                    }

                    if (!inside)
                    {
                        array[arrayIndex] = let;
                        arrayIndex++;
                    }
                }

                return new string(array, 0, arrayIndex);
            }


            public static string ExtractBodyContent(string html)
            {
                if (string.IsNullOrWhiteSpace(html))
                {
                    return html;
                }
                // Without a "<body" substring the input is returned untouched.
                if (html.IndexOf("<body", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // The lazy match takes the text between the first body opening tag and the
                    // first closing tag, and Singleline lets it span lines. So "<html><body
                    // class=x><p>Hi</p></body></html>" gives "<p>Hi</p>".
                    const string pattern = @"<body.*?>(.*?)<\/body>";
                    var body = Regex.Match(html, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    if (body.Success)
                    {
                        return body.Groups[1].Value;
                    }

                    // Reached when "<body" appears but no complete body element matches, for
                    // example when the closing tag is missing.
                    return html;
                }

                return html;
            }

        }


    }
}
