/*
 * Synchronous HTTP helpers that return the response body as a string. The Get, Post and PostJson
 * overloads that take a Uri each fill an HttpClientManagerParamsModel and pass it to SendData.
 * SendData creates a new HttpClient for the call, sets the Authorization header, sends according
 * to Method, blocks on the task results, and either returns the body or throws. Get(string) takes
 * a separate path through HttpWebRequest with no authentication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace CloudDataRecoveryService.Helpers
{
    public static class WebClientHelper
    {
        /// <summary>
        /// Sent by SendData as a Basic header: the ASCII bytes of "Username:Password",
        /// Base64-encoded.
        /// </summary>
        public class BasicAuthenticationCredentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Chooses the send path in SendData: GET sends no body, POST sends ParamsList
        /// form-encoded, and POSTJSON sends JsonObject as JSON.
        /// </summary>
        public enum MethodType
        {
            GET,
            POST,
            POSTJSON
        }

        /// <summary>
        /// SerializedToken holds JSON that SendData deserializes into Token; its access_token
        /// becomes a Bearer header.
        /// </summary>
        public class OAuthAuthentication
        {
            public string SerializedToken { get; set; }
        }

        /// <summary>
        /// HttpClientManagerParamsModel.
        /// </summary>
        public class HttpClientManagerParamsModel
        {
            /// <summary>
            /// Indirizzo.
            /// </summary>
            public Uri Url { get; set; }

            /// <summary>
            /// Autenticazione di base.
            /// </summary>
            public BasicAuthenticationCredentials Credentials { get; set; }

            /// <summary>
            /// Autenticazione con i secondo protocollo OAUTH 2.
            /// </summary>
            public OAuthAuthentication OAuthCredentials { get; set; }

            /// <summary>
            /// Token generico.
            /// </summary>
            public string GenericToken { get; set; }

            /// <summary>
            /// Tipo metodo.
            /// </summary>
            public MethodType Method { get; set; }

            /// <summary>
            /// Oggetto json.
            /// </summary>
            public object JsonObject { get; set; }

            /// <summary>
            /// Lista dei parametri.
            /// </summary>
            public List<KeyValuePair<string, string>> ParamsList { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="HttpClientManagerParamsModel" /> class.
            /// </summary>
            public HttpClientManagerParamsModel()
            {
                // Post replaces this list with its own argument, so a null paramsList passed there
                // reaches VeryLargeUrlEncodedContent and throws ArgumentNullException.
                this.ParamsList = new List<KeyValuePair<string, string>>();
            }
        }

        /// <summary>
        /// The token is wrapped even when null; SendData skips a null or empty SerializedToken,
        /// leaving only the Basic credentials, if any.
        /// </summary>
        public static string Get(Uri url, BasicAuthenticationCredentials credentials = null, string token = null)
        {
            return SendData(new HttpClientManagerParamsModel
            {
                Method = MethodType.GET,
                Url = url,
                Credentials = credentials,
                OAuthCredentials = new OAuthAuthentication { SerializedToken = token }
            });
        }

        /// <summary>
        /// A non-empty genericToken overrides both credentials and token, because SendData applies
        /// it last.
        /// </summary>
        public static string PostJson(Uri url, object jsonObject, BasicAuthenticationCredentials credentials = null, string token = null, string genericToken = null)
        {
            return SendData(new HttpClientManagerParamsModel
            {
                Method = MethodType.POSTJSON,
                Url = url,
                JsonObject = jsonObject,
                Credentials = credentials,
                GenericToken = genericToken,
                OAuthCredentials = new OAuthAuthentication { SerializedToken = token }
            });
        }

        public static string Post(Uri url, List<KeyValuePair<string, string>> paramsList, BasicAuthenticationCredentials credentials = null, string token = null)
        {
            return SendData(new HttpClientManagerParamsModel
            {
                Method = MethodType.POST,
                Url = url,
                ParamsList = paramsList,
                Credentials = credentials,
                OAuthCredentials = new OAuthAuthentication { SerializedToken = token }
            });
        }

        private static string SendData(HttpClientManagerParamsModel parameters)
        {
            using (var client = new HttpClient())
            {
                // 600 seconds, ten minutes per request, well above the HttpClient default of 100
                // seconds.
                client.Timeout = new TimeSpan(0, 0, 600);
                if (parameters.Credentials != null)
                {
                    var byteArray = Encoding.ASCII.GetBytes(parameters.Credentials.Username + ":" + parameters.Credentials.Password);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                }

                // Header steps run in the order Basic, OAuth, generic, and each later step clears
                // the default headers before adding its Bearer header, so the last one present
                // wins: with both a token and a GenericToken, only the GenericToken is sent.
                if (parameters.OAuthCredentials != null && !string.IsNullOrEmpty(parameters.OAuthCredentials.SerializedToken))
                {
                    var token = JsonConvert.DeserializeObject<Token>(parameters.OAuthCredentials.SerializedToken);
                    // A token whose access_token is blank leaves any Basic header in place.
                    if (!string.IsNullOrWhiteSpace(token.access_token))
                    {
                        client.DefaultRequestHeaders.Clear();
                        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token.access_token);
                    }
                }

                if (!string.IsNullOrEmpty(parameters.GenericToken))
                {
                    client.DefaultRequestHeaders.Clear();
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + parameters.GenericToken);
                }

                HttpResponseMessage response;
                switch (parameters.Method)
                {
                    case MethodType.GET:
                        // Blocking on Result wraps network and timeout failures in
                        // AggregateException.
                        response = client.GetAsync(parameters.Url).Result;
                        break;

                    case MethodType.POSTJSON:
                        // JsonObject is serialized as the JSON request body.
                        response = client.PostAsJsonAsync(parameters.Url, parameters.JsonObject).Result;
                        break;

                    case MethodType.POST:
                        var urlEncodedContent = new VeryLargeUrlEncodedContent(parameters.ParamsList);
                        response = client.PostAsync(parameters.Url, urlEncodedContent).Result;
                        break;

                    default:
                        throw new Exception("chiamata sconosciuta");
                }

                // The body is read before the status check, but on failure only ReasonPhrase
                // reaches the exception and the body is dropped.
                var content = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                {
                    return content;
                }

                throw new Exception(response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Only status 200 returns data; another success status such as 204 throws with
        /// StatusDescription, and error statuses throw WebException from GetResponse.
        /// </summary>
        public static string Get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream receiveStream = response.GetResponseStream();
                    StreamReader readStream = null;

                    // Without a charset in the response, the StreamReader default encoding
                    // applies; a charset name unknown to Encoding.GetEncoding throws.
                    if (string.IsNullOrWhiteSpace(response.CharacterSet))
                    {
                        readStream = new StreamReader(receiveStream);
                    }
                    else
                    {
                        readStream = new StreamReader(receiveStream, Encoding.GetEncoding(response.CharacterSet));
                    }

                    string data = readStream.ReadToEnd();

                    response.Close();
                    readStream.Close();

                    return data;
                }

                throw new Exception(response.StatusDescription);
            }
        }
    }
}
