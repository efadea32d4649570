/*
 * Runs a local HttpListener for the request-queue tests. On queues canned answers per path, Serve
 * accepts each connection and hands it to Answer on its own task, and Answer logs the path and
 * body, picks the next answer and replies after its delay. The answers lock guards the queues, the
 * Requests and Bodies logs and the in-flight count, so a test can check order, payloads and how
 * many requests overlapped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The rules tests' own HTTP server on 127.0.0.1: answers each path (version prefix dropped) with
/// the answers a test queued for it, in turn, the last one repeating, each after its delay; 404 for
/// other paths.
/// </summary>
public sealed class Answers : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Dictionary<string, Queue<(int status, string body, int delay)>> answers = new Dictionary<string, Queue<(int, string, int)>>();
    /// <summary>
    /// Counts requests that have been logged but not yet answered; MostAtOnce keeps its peak.
    /// </summary>
    private int inFlight;

    /// <summary>
    /// The port comes from StartExample.FreePort, and every address the tests build starts with
    /// this string.
    /// </summary>
    public string Address { get; } = "http://127.0.0.1:" + StartExample.FreePort();
    public List<string> Requests { get; } = new List<string>();
    public List<string> Bodies { get; } = new List<string>();
    /// <summary>Most requests that were ever open at once.</summary>
    public int MostAtOnce { get; private set; }

    public Answers()
    {
        // HttpListener prefixes must end with a slash; this one matches every path on the port.
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        Task.Run(Serve);
    }

    public Answers On(string path, int status, string body = "{}", int delay = 20)
    {
        lock (answers)
        {
            if (!answers.ContainsKey(path)) answers[path] = new Queue<(int, string, int)>();
            answers[path].Enqueue((status, body, delay));
        }
        return this;
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request is answered on its own task, so one answer's delay never holds back the
            // next accept.
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        // Replace drops every "/v2/" segment, so "/v2/client/a" is logged and looked up as
        // "/client/a".
        string path = context.Request.Url.AbsolutePath.Replace("/v2/", "/");
        (int status, string body, int delay) answer = (404, "{}", 20);
        string sent = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
        lock (answers)
        {
            Requests.Add(path);
            Bodies.Add(sent);
            MostAtOnce = Math.Max(MostAtOnce, ++inFlight);
            Queue<(int, string, int)> queue;
            // With three answers queued, the first two are dequeued in turn and the third is only
            // peeked, so it answers every later request.
            if (answers.TryGetValue(path, out queue)) answer = queue.Count > 1 ? queue.Dequeue() : queue.Peek();
        }
        // inFlight stays raised through the delay, so two requests waiting here at once push
        // MostAtOnce to 2.
        Thread.Sleep(answer.delay);
        lock (answers) inFlight--;
        byte[] bytes = Encoding.UTF8.GetBytes(answer.body);
        context.Response.StatusCode = answer.status;
        context.Response.Headers.Add("Set-Cookie", "SESSION=rules; Path=/");
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
