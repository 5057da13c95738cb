/*
 * Shared helpers for the tests: fresh temp directories, in-process CLI runs with captured console
 * output, JSON file reading, file writing, free ports, and a throwaway HTTP patch server. Cli
 * swaps the process-wide Console writers for StringWriters, calls Cli.Run with "--cli" prepended,
 * and restores the writers in finally. Because that swap is global, tests cannot overlap. Server
 * prepares a root directory, starts stubs/patchserver.py under python3 on a free port, and blocks
 * until the port accepts connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Cli writes to Console, so tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeVio.Tests
{
    /// <summary>
    /// Outcome of one in-process CLI run; Json reparses Out on every access rather than caching it.
    /// </summary>
    class Ran
    {
        public int Code;
        public string Out, Err;
        public Dictionary<string, object> Json { get { return JsonMini.AsObj(JsonMini.Parse(Out)); } }
    }

    static class H
    {
        public static string Temp()
        {
            // The "N" GUID format is 32 hex digits without dashes, so every call yields a new,
            // empty directory.
            string d = Path.Combine(Path.GetTempPath(), "lt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // the way Main hands on: args[0] is --cli, exeDir holds launcher.json
        public static Ran Cli(string exeDir, params string[] args)
        {
            var all = new List<string> { "--cli" };
            all.AddRange(args);
            // The current writers are saved so the finally block can put them back even when Run
            // throws.
            TextWriter so = Console.Out, se = Console.Error;
            var o = new StringWriter();
            var e = new StringWriter();
            Console.SetOut(o);
            Console.SetError(e);
            try
            {
                int code = IxdeVio.Cli.Run(all.ToArray(), exeDir);
                return new Ran { Code = code, Out = o.ToString(), Err = e.ToString() };
            }
            finally
            {
                Console.SetOut(so);
                Console.SetError(se);
            }
        }

        public static Dictionary<string, object> ReadJson(string path)
        {
            return JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(path)));
        }

        public static void Write(string path, string text)
        {
            // Parent directories are created first, so callers can write nested paths like
            // system/Game.exe into an empty temp directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static int FreePort()
        {
            // Port 0 asks the OS for an unused port, which is read back and released before
            // returning.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    // stubs/patchserver.py on a free loopback port, serving Root
    sealed class Server : IDisposable
    {
        public readonly string Root = H.Temp();
        public readonly string Url;
        readonly Process p;

        public Server()
        {
            // The served root starts with a version.txt holding "1.0.0" before the server process
            // launches.
            File.WriteAllText(Path.Combine(Root, "version.txt"), "1.0.0");
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "patchserver.py"))) dir = Path.GetDirectoryName(dir);
            int port = H.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            var si = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "patchserver.py") + "\" \"" + Root + "\" " + port);
            si.UseShellExecute = false;
            si.RedirectStandardError = true;
            p = Process.Start(si);
            p.BeginErrorReadLine();
            // Tries up to 100 connections 50 ms apart, about 5 seconds, and returns on the first
            // one that succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            throw new Exception("patchserver did not start");
        }

        public string Served(string rel)
        {
            // Served files live under Root/files, so tests place content there for the server to
            // hand out.
            return Path.Combine(Root, "files", rel);
        }

        public void Dispose()
        {
            // Waiting for exit ensures the python process is gone before the next test runs.
            p.Kill();
            p.WaitForExit();
        }
    }
}
