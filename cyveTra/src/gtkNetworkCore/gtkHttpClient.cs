/*
 * Sends HTTP requests carrying a bearer token and ApplicationId, MacAddress and Version headers,
 * and logs each step to the console. The static Update builds a GET, and the instance
 * PostHttpClient builds a POST from the public fields, turning an ampersand-separated key=value
 * string into a form body. The overloads that take arguments fill those fields first and then call
 * it. Each request runs on a thread-pool task through SendRequest or SendRequest1 and is waited
 * on, so the caller blocks until the reply or the timeout.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;

namespace gtkNetworkCore
{

    /// <summary>
    /// The POST methods share state through the public fields, so successive calls on one instance
    /// see the values the previous call left, including a rewritten Content.
    /// </summary>
    public class gtkHttpClient
    {

        /// <summary>
        /// Creates a new client per call with the given timeout in seconds and awaits the reply.
        /// Non-success status codes come back in the result rather than as exceptions, while a
        /// timeout or network failure surfaces as an exception.
        /// </summary>
        async private static System.Threading.Tasks.Task<HttpRequestContent> SendRequest(HttpRequestMessage request, int timeout)
        {
            HttpClient httpClient = null;
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(timeout);
            }
            using (WebClient wClient = new WebClient())
            {
                // This assignment is process-wide and affects every later connection in the
                // application, not only this request.
                ServicePointManager.SecurityProtocol =
                SecurityProtocolType.SystemDefault;
            }
            // The client and the response are disposed once read, which closes the connection.
            using (httpClient)
            using (var response = await httpClient.SendAsync(request))
            {
                // The reply is copied into the struct inside the using block because the body must
                // be read before the response is disposed.
                HttpRequestContent hc = new HttpRequestContent();
                hc.Content = await response.Content.ReadAsStringAsync();
                // The enum's numeric value is kept, so a Not Found reply gives 404.
                hc.StatusCode = (int)response.StatusCode;
                hc.IsSuccessStatusCode = response.IsSuccessStatusCode;

                return hc;
            }
        }

        /// <summary>
        /// Works like SendRequest but leaves the process-wide security protocol as it is; only
        /// Update calls it.
        /// </summary>
        async private static System.Threading.Tasks.Task<HttpRequestContent> SendRequest1(HttpRequestMessage request, int timeout)
        {
            HttpClient httpClient = null;
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(timeout);
            }
            // The client and the response are disposed once read, which closes the connection.
            using (httpClient)
            using (var response = await httpClient.SendAsync(request))
            {
                HttpRequestContent hc = new HttpRequestContent();
                hc.Content = await response.Content.ReadAsStringAsync();
                hc.StatusCode = (int)response.StatusCode;
                hc.IsSuccessStatusCode = response.IsSuccessStatusCode;

                return hc;
            }
        }

        /// <summary>
        /// Sends an authenticated GET, logs the reply and returns its status code.
        /// </summary>
        public static int Update(string url, string token, string appId, string mac)
        {
            System.Console.WriteLine("--------------------\nGetHttpClient");
            System.Console.WriteLine("Url = " + url);
            System.Console.WriteLine(" - Token = " + (string.IsNullOrEmpty(token) ? "" : "***"));
            System.Console.WriteLine(" - AppId = " + appId);
            System.Console.WriteLine(" - MacId  = " + mac);

            HttpRequestMessage request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = new Uri(url, UriKind.Absolute)
            };

            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("ApplicationId", appId);
            request.Headers.Add("MacAddress", mac);
            request.Headers.Add("Version", "5.4.4");
            int timeout = 20; // In seconds

            System.Console.WriteLine("------------------------");

            // Wait blocks the calling thread, and any failure inside the task reaches the caller
            // wrapped in an AggregateException.
            var t = System.Threading.Tasks.Task.Run(() => { return SendRequest1(request, timeout); });
            t.Wait();
            HttpRequestContent r = t.Result;

            System.Console.WriteLine("response1.Content = " + r.Content);
            System.Console.WriteLine("response1.StatusCode = " + r.StatusCode);
            System.Console.WriteLine("response1.IsSuccessStatusCode = " + r.IsSuccessStatusCode);

            // Only the status code is returned, so a caller sees a rejected token as 401 and never
            // sees the body.
            return r.StatusCode;
        }

        public string PostHttpClient()
        {
            System.Console.WriteLine("Passe dans la fonction");
            System.Console.WriteLine("--------------------\nPostHttpClient");
            // Url must be absolute, or the Uri constructor below throws before anything is sent.
            System.Console.WriteLine("Url = " + Url);
            System.Console.WriteLine(" - Token = " + (string.IsNullOrEmpty(Token) ? "" : "***"));
            System.Console.WriteLine(" - AppId = " + AppId);
            System.Console.WriteLine(" - MacId  = " + MacId);
            System.Console.WriteLine(" - Parms  = " + Content);

            HttpRequestMessage request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(Url, UriKind.Absolute)
            };

            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            request.Headers.Add("ApplicationId", AppId);
            request.Headers.Add("MacAddress", MacId);
            request.Headers.Add("Version", "5.4.4");
            int timeout = 20; // In seconds


            System.Console.WriteLine("End build request ");

            Dictionary<string, string> keyValues = null;
            // A Content of zero or one character sends the POST with no body, and a null Content
            // throws here.
            if (Content.Length > 1)
            {
                // Turns encoded spaces back into spaces before splitting, and every other encoded
                // character in each key and value after it, because FormUrlEncodedContent encodes
                // them again. The first overwrites the Content field itself. Example:
                // "a=1&b=x%20y%2Fz" gives a="1" and b="x y/z".
                Content = Content.Replace("%20", " ");
                keyValues = new Dictionary<string, string>();
                string[] parms = Content.Split('&');
                foreach (string s in parms)
                {
                    // Only the first two parts are used, so "a=b=c" gives key a with value "b",
                    // and a pair without '=' makes val[1] throw.
                    string[] val = s.Split('=');
                    System.Console.WriteLine("Values " + val[0] + " = " + val[1]);
                    string s1 = Uri.UnescapeDataString(val[0]);
                    string s2 = Uri.UnescapeDataString(val[1]);
                    // A key that appears twice, such as "a=1&a=2", makes Add throw, and the
                    // request is never sent.
                    keyValues.Add(s1, s2);
                }
                // This sets the body with the form-urlencoded content type and percent-encodes the
                // keys and values again.
                request.Content = new FormUrlEncodedContent(keyValues);
            }
            var t = System.Threading.Tasks.Task.Run(() => { return SendRequest(request, timeout); });
            t.Wait();
            // All three reads use the same completed result, so the request is sent once.
            string Output = t.Result.Content;
            Int32 r0 = (int)t.Result.StatusCode;
            Boolean r1 = t.Result.IsSuccessStatusCode;
            System.Console.WriteLine("Answer 0 = " + Output);
            System.Console.WriteLine("Answer 1 = " + r0);
            System.Console.WriteLine("Answer 2 = " + r1.ToString());
            return Output;
        }

        /// <summary>
        /// Sets Url, Token and AppId and posts through PostHttpClient() with the MacId and Content
        /// fields as they are.
        /// </summary>
        public string PostHttpClient(string url, string token, string appId)
        {
            // Content may already hold the spaces the previous post wrote back into it, and a
            // second decode changes nothing that was not decoded before.
            Url = url; Token = token; AppId = appId;
            return PostHttpClient();
        }
        /// <summary>
        /// Logs its arguments, sets the fields and posts through PostHttpClient().
        /// </summary>
        public string PostHttpClient(string url, string token, string appId, string macId, string parameters)
        {
            System.Console.WriteLine("--------------------\nPostHttpClient");
            System.Console.WriteLine("Url = " + url);
            System.Console.WriteLine(" - Token = " + (string.IsNullOrEmpty(token) ? "" : "***"));
            System.Console.WriteLine(" - AppId = " + appId);
            System.Console.WriteLine(" - MacId  = " + macId);
            System.Console.WriteLine(" - Parms  = " + parameters);
            // The original parameters string is kept in Content until PostHttpClient rewrites its
            // encoded spaces.
            Url = url; Token = token; AppId = appId; MacId = macId; Content = parameters;
            return PostHttpClient();
        }

        private int Output;
        public string Url;
        public string Token;
        public string AppId;
        public string MacId;
        public string Content;

        private string FileName = "";

        /// <summary>
        /// Holds the body, status code and success flag copied out of a response, so they stay
        /// usable after the response and client are disposed.
        /// </summary>
        struct HttpRequestContent
        {
            public bool IsSuccessStatusCode;
            public int StatusCode;
            public string Content;
        }

    }


}
