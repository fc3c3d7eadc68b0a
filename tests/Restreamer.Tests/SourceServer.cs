/*
 * A minimal HTTP file server used as a stream source in tests. A background thread accepts each
 * request and hands it to the thread pool. Each request is answered from the folder, or with 404
 * if the file is missing. Names listed in Live keep their connection open after the body is sent,
 * until Dispose signals the shared closing event. Every requested path is recorded in Requests, in
 * arrival order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Restreamer.Tests
{
    /// <summary>
    /// Serves a folder's files over HTTP on 127.0.0.1. A name in Live is sent and then held open,
    /// as a live transport stream source does.
    /// </summary>
    public class SourceServer : IDisposable
    {
        /// <summary>
        /// The listener and closing are shared by the accept thread, all answering threads and
        /// Dispose.
        /// </summary>
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Starts unset; Dispose sets it once, which releases every held Live response at the same
        /// time.
        /// </summary>
        readonly ManualResetEvent closing = new ManualResetEvent(false);
        readonly string folder;
        public readonly string Url;
        public readonly HashSet<string> Live = new HashSet<string>();
        /// <summary>
        /// Pool threads append to this concurrently, so all access goes through a lock on the list
        /// itself.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public SourceServer(string folder, int port)
        {
            this.folder = folder;
            // Only the loopback address is registered, so nothing outside this machine can reach
            // the server.
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive if Dispose is never called.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request arrives. After listener.Close it throws, and the
                    // return below ends the thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Answering on the pool means a held Live response does not stop later requests
                // from being accepted.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            // The leading slash is removed so the path can be joined to the folder. For example,
            // "/a.ts" becomes "a.ts".
            string name = context.Request.Url.AbsolutePath.TrimStart('/');
            lock (Requests)
                Requests.Add(name);
            try
            {
                string file = Path.Combine(folder, name);
                // A request for "/" yields the folder itself; File.Exists is false for it, so the
                // answer is 404.
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.OutputStream.Flush();
                    // The body has already been flushed, so the client holds the data while the
                    // connection stays open like a live feed.
                    if (Live.Contains(name))
                        closing.WaitOne();
                }
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Set comes before Close so held Live responses are released and can finish closing.
            closing.Set();
            listener.Close();
        }
    }
}
