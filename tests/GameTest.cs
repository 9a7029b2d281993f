[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleVan.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Each test starts as a fresh game process would: no patches, the plug-in's statics as loaded,
// its own game root, and this process's output captured.
public abstract class GameTest : IDisposable
{
    private StringWriter output;
    private Server server;

    protected GameTest()
    {
        Reset();
    }

    protected string Output => output.ToString();

    protected void Reset()
    {
        new Harmony("ZalleVan").UnpatchAll("ZalleVan");
        typeof(ZalleVan).TypeInitializer.Invoke(null, null);
        typeof(RpcHandlers).TypeInitializer.Invoke(null, null);
        typeof(GUI).TypeInitializer.Invoke(null, null);
        Player.m_localPlayer = null;
        output = new StringWriter();
        System.Console.SetOut(TextWriter.Synchronized(output));
    }

    protected static string GameRoot(params string[] files)
    {
        string root = Path.Combine(Path.GetTempPath(), "zallevan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        for (int i = 0; i < files.Length; i += 2)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, files[i])));
            File.WriteAllText(Path.Combine(root, files[i]), files[i + 1]);
        }
        return root;
    }

    // A plug-in file: any assembly will do; this one carries [BepInPlugin].
    protected static void AddPlugin(string root, string name) =>
        File.Copy(typeof(ZalleVan).Assembly.Location, Path.Combine(root, "BepInEx", "plugins", name));

    protected static void Until(Func<bool> done, Action frame = null)
    {
        for (var watch = Stopwatch.StartNew(); !done() && watch.Elapsed < TimeSpan.FromSeconds(15);)
            (frame ?? (() => Thread.Sleep(10)))();
        Assert.True(done());
    }

    // The example as a dedicated server in its own process, with the webhook pointed at its
    // Discord stand-in.
    protected Server StartServer(string root)
    {
        server = new Server(root);
        return server;
    }

    // Joins the server as the given player, in this process.
    protected ZalleVan Join(string root, string playerName, string cheat = "")
    {
        Reset();
        return Program.StartClient(root, server.Port, playerName, cheat);
    }

    // Every answer to what the client sent so far has arrived once the server's answer to a
    // bad-request notice has.
    protected void Settle(ZalleVan plugin)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RPC_ReqBadRequestMsg", new ZPackage());
        Until(() => Output.Contains("Oh no.."), () => Program.Frame(plugin));
    }

    public void Dispose()
    {
        server?.Dispose();
        System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
    }

    protected sealed class Server : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();

        public Server(string root)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "Sinai.DisableCheats.cfg"), $"http://127.0.0.1:{Port + 1}/");
            var start = new ProcessStartInfo("mono", $"Example.exe server \"{root}\" {Port}")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            process = Process.Start(start);
            process.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            Until(() => Log.Contains("Discord stand-in listening"));
        }

        public int Port { get; }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }
}
