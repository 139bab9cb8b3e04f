/*
 * Sends authenticated HTTP GET and POST requests synchronously and returns the response body as a
 * string, passing the status code and success flag back through ref parameters. Both public
 * methods build a request with bearer token, application and machine headers. They then run the
 * private async sender on a thread-pool task and block until it finishes. Any failure while
 * sending becomes the returned text, with a fixed status code for each method.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Net;

namespace ExportNetwork
{
    public class NetworkExports
    {
        /// <summary>
        /// Carries the body, numeric status and success flag out of the async sender, because an
        /// async method cannot take ref parameters.
        /// </summary>
        private struct HttpRequestContent
        {
            public bool IsSuccessStatusCode;
            public int StatusCode;
            public string Content;
        }

        private enum PDXFTYPE
        {
            DXF_LINES2D = 1,
            DXF_POLYLINE2D = 2,
            DXF_SPLINE3D = 3
        }

        /// <summary>
        /// The body is read even for error statuses, so callers get the server's error text along
        /// with the code.
        /// </summary>
        private static async Task<HttpRequestContent> SendRequest(HttpRequestMessage request, int timeout)
        {
            // The client and the response are disposed once read, which closes the connection.
            using HttpClient httpClient = new HttpClient();
            // A timeout of zero or less keeps the client's default timeout.
            if (timeout > 0)
            {
                //apply timeout override
                httpClient.Timeout = TimeSpan.FromSeconds(timeout);
            }

            using HttpResponseMessage response = await httpClient.SendAsync(request);

            HttpRequestContent httpRequestContent = new HttpRequestContent
            {
                Content = await response.Content.ReadAsStringAsync(),
                StatusCode = (int)response.StatusCode,
                IsSuccessStatusCode = response.IsSuccessStatusCode
            };
            return httpRequestContent;
        }

        /// <summary>
        /// A malformed url throws from the Uri constructor before the try block, so that exception
        /// reaches the caller instead of being returned as text.
        /// </summary>
        public static string GetHttpClient(string url, string token, string appId, string macId, int timeout, ref int statusCode, ref bool isSuccessStatusCode)
        {
            statusCode = 0;
            isSuccessStatusCode = false;
            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(url)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("ApplicationId", appId);
            request.Headers.Add("MacAddress", macId);
            request.Headers.Add("Version", "5.4.4");
            request.Headers.UserAgent.ParseAdd("OrtenShape");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            string res;
            try
            {
                // Wait rethrows send failures, timeouts included, wrapped in an
                // AggregateException, which the catch below turns into the returned text.
                var task = Task.Run(() => SendRequest(request, timeout));
                task.Wait();
                res = task.Result.Content;
                statusCode = task.Result.StatusCode;
                isSuccessStatusCode = task.Result.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                res = e.Message;
                statusCode = 34;
                isSuccessStatusCode = false;
            }

            return res;        
        }

        public static string PostHttpClient(string url, string token, string appId, string macId, string parameters, int timeout, ref int statusCode, ref bool isSuccessStatusCode)
        {
            string res = "";
            statusCode = 0;
            isSuccessStatusCode = false;
            
            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(url)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("ApplicationId", appId);
            request.Headers.Add("MacAddress", macId);
            request.Headers.UserAgent.ParseAdd("OrtenShape");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // A null parameters string throws here, outside the try block. Trimmed text enclosed
            // in braces is sent as a JSON body, and anything else is treated as a key=value list
            // joined by '&'.
            parameters = parameters.Trim();
            if (parameters.StartsWith("{") && parameters.EndsWith("}"))
            {
                request.Content = new StringContent(parameters, Encoding.UTF8, "application/json");
            }
            else
            {
                // add params
                Dictionary<string, string> dictionnary = null;
                // Text of zero or one character sends no body at all. For example, "a=1&b=x%20y"
                // becomes the form fields a=1 and b="x y".
                if (parameters.Length > 1)
                {
                    // Encoded characters are decoded, %20 before splitting and the others in each
                    // key and value after it; FormUrlEncodedContent encodes them again when sending.
                    parameters = parameters.Replace("%20", " ");
                    dictionnary = new Dictionary<string, string>();
                    string[] parameterItems = parameters.Split('&');
                    for (int i = 0; i < parameterItems.Length; i++)
                    {
                        // Only the first '=' splits, so later ones stay in the value: "k=a=b"
                        // gives k="a=b". An item without '=' gets an empty value.
                        string[] vars = parameterItems[i].Split(new[] { '=' }, 2);
                        string key = Uri.UnescapeDataString(vars[0]);
                        string val = vars.Length > 1 ? Uri.UnescapeDataString(vars[1]) : "";
                        // A repeated key makes Add throw, and because this runs before the try
                        // block the exception reaches the caller.
                        dictionnary.Add(key, val);
                    }

                    request.Content = new FormUrlEncodedContent(dictionnary);
                }
            }            

            try
            {
                var task = Task.Run(() => SendRequest(request, timeout));                
                task.Wait();
                res = task.Result.Content;
                statusCode = task.Result.StatusCode;
                isSuccessStatusCode = task.Result.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                // Failures here report status 32, while the GET path reports 34.
                res = e.Message;
                statusCode = 32;
                isSuccessStatusCode = false;
            }

            return res;
        }
    }

}
