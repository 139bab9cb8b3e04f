/*
 * Runs the HTTP helpers of NetworkExports and gtkHttpClient against TestHttpServer, a loopback
 * listener that records every request. The tests check the bodies, status codes, success flags and
 * headers the helpers give and send. GetHttpClient and PostHttpClient report through ref status
 * and success arguments, while Update returns the status itself. Post content wrapped in braces
 * goes as JSON and anything else goes as a form. A raw socket server checks that each client
 * closes its connection after reading the answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ExportNetwork;
using gtkNetworkCore;
using Xunit;

/// <summary>A server on 127.0.0.1 that records each request and answers with one status and body.</summary>
sealed class TestHttpServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Filled on the listener task and drained on the test thread, hence a concurrent queue.
    /// </summary>
    public readonly ConcurrentQueue<(string Method, NameValueCollection Headers, string Body)> Requests = new();
    /// <summary>
    /// Field initialisers run before the constructor body, so the prefix added below already
    /// carries the free port.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

    public TestHttpServer(int status, string body)
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        // The loop has no exit. It stops only when waiting for a context throws, as happens once
        // Dispose closes the listener.
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                // The request is queued before the answer is written. So it is already there when
                // the client's call returns, and Single can check it.
                Requests.Enqueue((request.HttpMethod, request.Headers, new StreamReader(request.InputStream).ReadToEnd()));
                // Every request gets the same status and body that were given to the constructor.
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    /// <summary>A port nothing listens on once the probe stops.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back from the bound endpoint
        // before the probe stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public (string Method, NameValueCollection Headers, string Body) Single()
    {
        // Exactly one request must have arrived since the server started.
        Assert.True(Requests.TryDequeue(out var request));
        Assert.Empty(Requests);
        return request;
    }

    public void Dispose() => listener.Close();
}

public class NetworkTests
{
    [Fact]
    public void GetHttpClientReturnsTheAnswerAndSendsTheHeaders()
    {
        using var server = new TestHttpServer(200, "{\"id\":7}");
        int status = 0; bool success = false;
        string body = NetworkExports.GetHttpClient(server.Url + "items", "tok", "app", "mac", 5, ref status, ref success);
        Assert.Equal(("{\"id\":7}", 200, true), (body, status, success));
        var (method, headers, _) = server.Single();
        Assert.Equal("GET", method);
        Assert.Equal("Bearer tok", headers["Authorization"]);
        // Besides the bearer token, the application id and MAC arguments go out as headers, along
        // with a fixed Version header.
        Assert.Equal(("app", "mac", "5.4.4"), (headers["ApplicationId"], headers["MacAddress"], headers["Version"]));
        Assert.Equal(("OrtenShape", "application/json"), (headers["User-Agent"], headers["Accept"]));
    }

    [Fact]
    public void PostHttpClientSendsBracesAsJsonAndPairsAsAForm()
    {
        using var server = new TestHttpServer(201, "made");
        int status = 0; bool success = false;
        // The content is trimmed before use. Once the spaces are gone, the braces mark it as JSON,
        // sent with a UTF-8 JSON content type.
        Assert.Equal("made", NetworkExports.PostHttpClient(server.Url, "tok", "app", "mac", " {\"a\":1} ", 5, ref status, ref success));
        Assert.Equal((201, true), (status, success));
        var (method, headers, body) = server.Single();
        Assert.Equal(("POST", "Bearer tok", "app", "mac"), (method, headers["Authorization"], headers["ApplicationId"], headers["MacAddress"]));
        Assert.Equal(("application/json; charset=utf-8", "{\"a\":1}"), (headers["Content-Type"], body));

        // Form content is split into pairs. %20 is decoded and re-encoded as +, everything after
        // the first = is the value so its = becomes %3D, and a bare key d gets an empty value. The
        // result is a=1&b=x+y&c=k%3Dv&d=.
        NetworkExports.PostHttpClient(server.Url, "tok", "app", "mac", "a=1&b=x%20y&c=k=v&d", 5, ref status, ref success);
        (_, headers, body) = server.Single();
        Assert.Equal(("application/x-www-form-urlencoded", "a=1&b=x+y&c=k%3Dv&d="), (headers["Content-Type"], body));
        // Other encoded characters are sent once encoded, not twice.
        NetworkExports.PostHttpClient(server.Url, "tok", "app", "mac", "p=a%2Fb%26c", 5, ref status, ref success);
        Assert.Equal("p=a%2Fb%26c", server.Single().Body);
    }

    [Fact]
    public void NonSuccessAnswersComeBackWithTheirStatus()
    {
        using var server = new TestHttpServer(404, "missing");
        // success starts true, and is reset before the post, so the asserts prove that each call
        // set it to false.
        int status = 0; bool success = true;
        Assert.Equal("missing", NetworkExports.GetHttpClient(server.Url, "t", "a", "m", 5, ref status, ref success));
        Assert.Equal((404, false), (status, success));
        success = true;
        // A 404 still returns the body; only status and success show the failure.
        Assert.Equal("missing", NetworkExports.PostHttpClient(server.Url, "t", "a", "m", "k=v", 5, ref status, ref success));
        Assert.Equal((404, false), (status, success));
    }

    [Fact]
    public void RefusedConnectionsGiveTheMessageAndALocalCode()
    {
        // Nothing listens on a port freed by FreePort, so the connection is refused.
        string url = "http://127.0.0.1:" + TestHttpServer.FreePort() + "/";
        int status = 0; bool success = true;
        Assert.Contains("Connection refused", NetworkExports.GetHttpClient(url, "t", "a", "m", 5, ref status, ref success));
        // Get and Post each report their own non-HTTP code, 34 and 32, with success false.
        Assert.Equal((34, false), (status, success));
        success = true;
        Assert.Contains("Connection refused", NetworkExports.PostHttpClient(url, "t", "a", "m", "{}", 5, ref status, ref success));
        Assert.Equal((32, false), (status, success));
        // Update does not catch the failure; it surfaces wrapped in an AggregateException.
        Assert.Throws<AggregateException>(() => gtkHttpClient.Update(url, "t", "a", "m"));
    }

    [Fact]
    public void UpdateReturnsTheStatusCodeAndSendsTheHeaders()
    {
        using var server = new TestHttpServer(202, "queued");
        // Update returns the HTTP status code rather than the body.
        Assert.Equal(202, gtkHttpClient.Update(server.Url + "update", "tok", "app", "mac"));
        var (method, headers, _) = server.Single();
        Assert.Equal(("GET", "Bearer tok"), (method, headers["Authorization"]));
        Assert.Equal(("app", "mac", "5.4.4"), (headers["ApplicationId"], headers["MacAddress"], headers["Version"]));
    }

    [Fact]
    public void EverySendClosesItsConnectionOnceTheAnswerIsRead()
    {
        int status = 0; bool success = false;
        // Each of the three sends goes to its own raw listener on a system-chosen port.
        foreach (Action<string> send in new Action<string>[] { url => gtkHttpClient.Update(url, "t", "a", "m"),
            url => new gtkHttpClient().PostHttpClient(url, "t", "a", "m", "k=v"),
            url => NetworkExports.GetHttpClient(url, "t", "a", "m", 5, ref status, ref success) })
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The server reads the request once, sends a minimal 200 with a two-byte body, then
            // reads until the client closes. With the 5 s receive timeout, a connection held open
            // makes Receive throw, the task faults, and Wait rethrows.
            Task answered = Task.Run(() =>
            {
                using Socket socket = listener.AcceptSocket();
                byte[] buffer = new byte[4096];
                socket.ReceiveTimeout = 5000;
                socket.Receive(buffer);
                socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok"));
                while (socket.Receive(buffer) > 0) { } // throws if the client keeps the connection open
            });
            send("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
            // Waits until the server has seen the client close.
            answered.Wait();
            listener.Stop();
        }
    }

    [Fact]
    public void ThePostFormsSendTheirFieldsAsAForm()
    {
        using var server = new TestHttpServer(200, "ok");
        // The properties feed the parameterless post and fill in whatever the shorter overloads
        // leave out.
        var client = new gtkHttpClient { Url = server.Url, Token = "t1", AppId = "a1", MacId = "m1", Content = "a=1&b=x%20y" };
        Assert.Equal("ok", client.PostHttpClient());
        // The three-argument overload changes the url, token and app id but keeps MacId m1 and the
        // Content set above, so its body is again a=1&b=x+y.
        Assert.Equal("ok", client.PostHttpClient(server.Url, "t2", "a2"));
        Assert.Equal("ok", client.PostHttpClient(server.Url, "t3", "a3", "m3", "c=3%2F4"));
        // The posts run one after another, so requests are dequeued in the order they were sent.
        foreach (var (token, app, mac, body) in new[] { ("t1", "a1", "m1", "a=1&b=x+y"), ("t2", "a2", "m1", "a=1&b=x+y"), ("t3", "a3", "m3", "c=3%2F4") })
        {
            Assert.True(server.Requests.TryDequeue(out var request));
            Assert.Equal(("POST", "Bearer " + token, app, mac, "5.4.4"), (request.Method, request.Headers["Authorization"],
                request.Headers["ApplicationId"], request.Headers["MacAddress"], request.Headers["Version"]));
            Assert.Equal(("application/x-www-form-urlencoded", body), (request.Headers["Content-Type"], request.Body));
        }
    }
}
