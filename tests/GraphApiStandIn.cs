using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// the Graph API stand-in on a free port, with chunks of 1000 bytes, serving every test; keeps what it prints
public class GraphApiStandIn : IDisposable
{
    public static readonly string Bin = Path.GetDirectoryName(typeof(GraphApiStandIn).Assembly.Location);
    public static string Windows;
    public readonly string Url;
    private readonly Process process;
    private readonly List<string> lines = new List<string>();
    private int mark;

    public GraphApiStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        this.Url = "http://127.0.0.1:" + port;
        this.process = Start("GraphApi.exe", port + " 1000");
        this.process.OutputDataReceived += (sender, e) =>
        {
            lock (this.lines)
            {
                this.lines.Add(e.Data ?? "");
            }
        };
        this.process.BeginOutputReadLine();
        this.WaitFor("listening");
    }

    // a child process under Mono, as the DVR starts the client
    public static Process Start(string program, string args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, program) + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.EnvironmentVariables["USER32_WINDOWS"] = Windows;
        return Process.Start(info);
    }

    public static void WaitUntil(Func<bool> condition)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }

    // from now on, WaitFor and Count see only new lines
    public void Mark()
    {
        lock (this.lines)
        {
            this.mark = this.lines.Count;
        }
    }

    public string[] NewLines(string text)
    {
        lock (this.lines)
        {
            return this.lines.Skip(this.mark).Where(line => line.Contains(text)).ToArray();
        }
    }

    public string WaitFor(string text)
    {
        WaitUntil(() => this.NewLines(text).Length > 0);
        return this.NewLines(text).Last();
    }

    public void Send(string line)
    {
        this.process.StandardInput.WriteLine(line);
    }

    public void Post(string path, string token, string name, string message = null)
    {
        using (var client = new WebClient())
        {
            client.UploadValues(this.Url + path, new NameValueCollection
            {
                { "access_token", token }, { "name", name }, { "message", message }
            });
        }
    }

    public void Dispose()
    {
        this.process.Kill();
    }
}
