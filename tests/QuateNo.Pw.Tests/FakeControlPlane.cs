/*
 * Serves HTTP on a loopback port for the tests. The constructor picks a free port, starts an
 * HttpListener and launches a background loop that handles one request at a time: each request is
 * recorded in Requests and then answered by the handler registered for its method and path, or
 * with 404 and "{}" when none matches. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace QuateNo.Pw.Tests;

/// <summary>
/// The tests' own control plane on 127.0.0.1: each route answers as the test sets it, and every
/// request is recorded.
/// </summary>
public sealed class FakeControlPlane : IDisposable
{
    public sealed record Request(string Method, string Path, string? SessionToken, string Body);

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by method, a space and the path without its query string; Answer can replace a handler
    /// while the loop is reading.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<Request, (int status, string json)>> _routes = new();
    public ConcurrentQueue<Request> Requests { get; } = new();
    public string Url { get; }

    public FakeControlPlane()
    {
        // An HttpListener prefix must end with a slash.
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    /// <summary>
    /// Sets the answer for a route such as "POST /v1/license/validate".
    /// </summary>
    public void Answer(string route, Func<Request, (int status, string json)> answer) => _routes[route] = answer;

    public static int FreePort()
    {
        // Binding to port 0 lets the system choose an unused port, which is released when the
        // probe stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending GetContextAsync throw, which ends the loop
            // quietly.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["X-QuateNo-Session-Token"], await reader.ReadToEndAsync());
            // Recorded before any handler runs, so a request to an unanswered route still appears
            // in Requests.
            Requests.Enqueue(request);
            var (status, json) = _routes.TryGetValue(request.Method + " " + request.Path, out var answer) ? answer(request) : (404, "{}");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(json);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
