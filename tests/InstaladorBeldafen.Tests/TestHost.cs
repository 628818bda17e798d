/*
 * TestHost starts the built installer as a child process and makes unique temp folders.
 * TestHttpServer answers loopback HTTP requests from a table of routes on a background thread and
 * logs each request's path and Authorization header for later checks. Routes must be registered
 * before the code under test sends requests, because the serving thread reads the table without a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace InstaladorBeldafen.Tests
{
    // Arranca o InstaladorBeldafen.exe compilado como processo (sob Mono, através de "mono").
    internal static class TestHost
    {
        public static (int ExitCode, string Output) RunExe(string args)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(TestHost).Assembly.Location), "InstaladorBeldafen.exe");
            // Under Mono the exe is started through mono, with its quoted path as the first
            // argument; elsewhere it runs directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            // Output is read to the end before WaitForExit, so a full stdout pipe cannot keep the
            // child waiting.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beldafen-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Servidor HTTP do teste em 127.0.0.1: cada caminho responde com a ação registada.
    internal sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, Action<HttpListenerContext>> Routes = new Dictionary<string, Action<HttpListenerContext>>();
        public readonly List<(string Path, string Authorization)> Requests = new List<(string, string)>();
        public string BaseUrl { get; }

        public TestHttpServer()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, and that ends the thread.
                try { ctx = _listener.GetContext(); } catch { return; }
                lock (Requests) Requests.Add((ctx.Request.Url.AbsolutePath, ctx.Request.Headers["Authorization"]));
                // Routes match the exact AbsolutePath, so query strings are ignored and unknown
                // paths get 404.
                if (Routes.TryGetValue(ctx.Request.Url.AbsolutePath, out var route)) route(ctx);
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public static void Send(HttpListenerContext ctx, byte[] body)
        {
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static Action<HttpListenerContext> Redirect(string to) => ctx =>
        {
            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = to;
        };

        public void Dispose() => _listener.Close();
    }
}
