using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MimeRioCdn;
using Xunit;
using ZallaDor.Base;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaDor.Tests
{
    /// <summary>
    /// A machine of its own for ZallaDor runs: a home with the Desktop folder and the registry's
    /// Uninstall key that Windows always has, and the CDN stand-in serving a release of MimeRio.exe
    /// and sub\data.txt. ZallaDor runs in the test driver, as a process of its own.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        const int TimeLimit = 120000;
        public readonly string Home = Temp();
        public readonly string Source, Cdn, Root, Key;
        public readonly CdnServer Server;
        public string Edge;

        public Sandbox()
        {
            Source = Path.Combine(Home, "release");
            Cdn = Path.Combine(Home, "cdn");
            Root = Path.Combine(Home, ".local", "share", "MimeRio");
            Key = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall");
            Directory.CreateDirectory(Key);
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
            Directory.CreateDirectory(Path.Combine(Home, "tmp"));
            Directory.CreateDirectory(Path.Combine(Source, "sub"));
            File.Copy(Path.Combine(Bin, "MimeRio", "MimeRio.exe"), Path.Combine(Source, "MimeRio.exe"));
            File.WriteAllText(Path.Combine(Source, "sub", "data.txt"), "MimeRio data");
            MimeRioCdn.Program.Publish(Source, Cdn, "1.0.0");
            Server = new CdnServer(Cdn, FreePort());
        }

        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public static string Temp()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zallador-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// The release of this sandbox is installed and MimeRio.exe was started in it.
        /// </summary>
        public void AssertInstalled()
        {
            InstallInfoProto info = Info;
            string dir = Local(info.CurrentPath);
            Assert.Equal("1.0.0", info.CurrentPathVersion);
            Assert.Equal(File.ReadAllText(Path.Combine(Source, "sub", "data.txt")), File.ReadAllText(Path.Combine(dir, "sub", "data.txt")));
            Assert.Equal("MimeRio started in " + dir + "\n", Awaited(Path.Combine(dir, "started.txt")));
        }

        public string Log { get { return File.ReadAllText(Path.Combine(Home, "tmp", "ZallaDor.log")); } }

        public InstallInfoProto Info { get { return ProtoSingletonHelper.ProtoSerializer<InstallInfoProto>(File.ReadAllBytes(Path.Combine(Root, "sgin.bin"))); } }

        public static string Local(string path)
        {
            return path == null ? null : path.Replace('\\', '/');
        }

        /// <summary>
        /// A value of the MimeRio uninstall entry, null when there is none.
        /// </summary>
        public string Registry(string name)
        {
            string values = Path.Combine(Key, "mimerio", "values.xml");
            return File.Exists(values) ? XDocument.Load(values).Root.Elements().Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
        }

        public Process Start(string exe, string folder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (string name in new[] { "XDG_DATA_HOME", "XDG_DESKTOP_DIR", "XDG_CONFIG_HOME" })
                info.EnvironmentVariables.Remove(name);
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Home, "tmp");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["ZALLADOR_EDGE_CLOUD"] = Edge ?? Server.Url;
            info.EnvironmentVariables["ZALLADOR_CORE_CLOUD"] = Server.Url;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs ZallaDor with these arguments and driver steps, from the folder that holds ZallaDor.exe,
        /// until its window closes; gives what the driver printed.
        /// </summary>
        public string Run(params string[] args)
        {
            return Finish(Start(Path.Combine(Bin, "Driver.exe"), Bin, args));
        }

        public static string Finish(Process p)
        {
            using (p)
            {
                var output = p.StandardOutput.ReadToEndAsync();
                bool exited = p.WaitForExit(TimeLimit);
                if (!exited)
                    p.Kill();
                Assert.True(exited, "ZallaDor did not close");
                return output.Result;
            }
        }

        /// <summary>
        /// Reads the driver's lines until this one comes; fails, and ends the process, after the same two minutes as Finish.
        /// </summary>
        public static void Await(Process p, string line)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string read;
            do
            {
                Task<string> next = p.StandardOutput.ReadLineAsync();
                bool came = next.Wait(Math.Max(0, TimeLimit - (int)watch.ElapsedMilliseconds));
                if (!came)
                    p.Kill();
                Assert.True(came, "ZallaDor did not print " + line);
                read = next.Result;
                Assert.NotNull(read);
            }
            while (read != line);
        }

        /// <summary>
        /// The text of a file that a process writes, once it is there.
        /// </summary>
        public static string Awaited(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            return File.ReadAllText(file);
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Home, true);
        }
    }
}
