/*
 * Gives the Download tests a small HTTP server and a way to wait for a BackgroundWorker.
 * UpdateServer takes a free port, starts an HttpListener on it, and a background thread hands each
 * request to the thread pool, where Answer records the merged path and serves from Files, answers
 * 404 or answers 500. Stall and Broken are set per test. Zip, Md5 and FilesXml build the bodies
 * the updater reads. WorkerEnd is made the current context while a job starts, so the worker's
 * completion is posted to it and Done is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace GameUpdater.Tests {
    /// <summary>
    /// An update server on a loopback port: it serves Files by path (repeated slashes merged),
    /// answers 404 for the rest, and records each path asked for. The answer for Stall stops
    /// after its first byte until the server is disposed; a GET of Broken gets a server error.
    /// </summary>
    public sealed class UpdateServer : IDisposable {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Holds a stalled answer until Dispose sets it.
        /// </summary>
        private readonly ManualResetEventSlim _release = new ManualResetEventSlim();
        /// <summary>
        /// The trailing "/" is required for an HttpListener prefix.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Appended under its own lock from pool threads; tests read it after the work they wait
        /// on.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly ManualResetEventSlim Stalled = new ManualResetEventSlim();
        public string Stall;
        public string Broken;

        public UpdateServer() {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static byte[] Zip(string entryName, string text) {
            var data = Encoding.UTF8.GetBytes(text);
            var memory = new MemoryStream();
            using (var zip = new ZipOutputStream(memory)) {
                // The entry name is stored as given, so a test can put ../ in it.
                zip.PutNextEntry(new ZipEntry(entryName) { Size = data.Length });
                zip.Write(data, 0, data.Length);
            }
            // ToArray still works after the ZipOutputStream has closed the MemoryStream.
            return memory.ToArray();
        }

        public static string Md5(string text) {
            var sb = new StringBuilder();
            // Produces lower-case hex of the MD5 of the UTF-8 bytes, 32 characters long.
            foreach (var b in MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>files.xml: one set element per path and MD5.</summary>
        public static byte[] FilesXml(params string[] pathsAndMd5s) {
            var xml = new StringBuilder("<files>");
            // Arguments come in pairs, path then MD5; an odd count throws on the last path, and
            // values are not escaped, so they must hold no quote or ampersand.
            for (var i = 0; i < pathsAndMd5s.Length; i += 2) {
                xml.AppendFormat("<set path=\"{0}\" md5=\"{1}\"/>", pathsAndMd5s[i], pathsAndMd5s[i + 1]);
            }
            return Encoding.UTF8.GetBytes(xml + "</files>");
        }

        private void Serve() {
            while (true) {
                HttpListenerContext context;
                try {
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // the thread.
                    context = _listener.GetContext();
                } catch (Exception) {
                    return;
                }
                // Each request is answered on a pool thread, so a stalled answer does not block
                // the others.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context) {
            // For example, "//fast//data" becomes "/fast/data", so keys in Files use single
            // slashes.
            var path = Regex.Replace(context.Request.Url.AbsolutePath, "/+", "/");
            lock (Requests) Requests.Add(path);
            var response = context.Response;
            byte[] body;
            try {
                // A HEAD of Broken falls through to the normal branches.
                if (path == Broken && context.Request.HttpMethod != "HEAD") {
                    response.StatusCode = 500;
                } else if (!Files.TryGetValue(path, out body)) {
                    response.StatusCode = 404;
                } else {
                    response.ContentLength64 = body.Length;
                    // Sends one byte, flushes it, signals Stalled and then waits on _release
                    // before going on.
                    if (path == Stall) {
                        response.OutputStream.Write(body, 0, 1);
                        response.OutputStream.Flush();
                        Stalled.Set();
                        _release.Wait();
                    }
                    // A HEAD gets only the length header.
                    if (context.Request.HttpMethod != "HEAD") response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            } catch (Exception) {
                // the client went away
            }
        }

        public void Dispose() {
            // The release comes first, so a stalled answer can go on before the listener closes.
            _release.Set();
            _listener.Close();
        }
    }

    /// <summary>
    /// Captures the end of a BackgroundWorker that was started while this context was current:
    /// the worker posts its RunWorkerCompletedEventArgs here.
    /// </summary>
    public sealed class WorkerEnd : SynchronizationContext {
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        public Exception Error;

        /// <summary>
        /// Runs start synchronously under this context and then restores the old one;
        /// BackgroundWorker captures the current context when RunWorkerAsync is called, so start
        /// must launch the worker itself.
        /// </summary>
        public static WorkerEnd Start(Action start) {
            var end = new WorkerEnd();
            var old = Current;
            SetSynchronizationContext(end);
            try {
                start();
            } finally {
                SetSynchronizationContext(old);
            }
            return end;
        }

        public override void Post(SendOrPostCallback d, object state) {
            // Every posted callback runs at once on the posting thread; only a
            // RunWorkerCompletedEventArgs state marks the end, so progress reports pass through
            // without setting Done.
            d(state);
            var completed = state as RunWorkerCompletedEventArgs;
            if (completed == null) return;
            Error = completed.Error;
            Done.Set();
        }
    }
}
