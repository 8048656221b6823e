// Stand-in for the MimeRio CDN: publishes a folder of files as a MimeRio release, the way ZallaDor
// reads one, and serves it over http on 127.0.0.1.
// Usage: MimeRioCdn.exe [--port 8080] [--version 1.0.0] [--out folder] [--user NAME --password PASS] [release folder]
// The release folder defaults to the MimeRio stand-in beside this program.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using ZallaDor.Base;

namespace MimeRioCdn
{
    /// <summary>
    /// Main reads each "--name value" pair into the options and takes any other argument as the
    /// release folder, including a last "--name" that has no value. It publishes the release before
    /// it starts serving. Publish flattens each file's path into its zip name, so sub/data.txt
    /// becomes sub_data.txt.zip, with the RelativePath \sub\data.txt.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            Dictionary<string, string> opts = new Dictionary<string, string>();
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MimeRio");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                    opts[args[i].Substring(2)] = args[++i];
                else
                    source = args[i];
            }

            string root = opts.ContainsKey("out") ? opts["out"] : Path.Combine(Path.GetTempPath(), "MimeRioCdn");
            string version = opts.ContainsKey("version") ? opts["version"] : "1.0.0";
            int port = opts.ContainsKey("port") ? int.Parse(opts["port"]) : 8080;

            Publish(source, root, version);
            using (CdnServer server = new CdnServer(root, port))
            {
                opts.TryGetValue("user", out server.User);
                opts.TryGetValue("password", out server.Password);
                Console.WriteLine("Serving release " + version + " of " + source + " from " + root + " at " + server.Url);
                Console.WriteLine("Stop it with Ctrl+C.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Writes releases/tempfile.bin and releases/10_tempfile.bin (the file list), releases/spqr.bin
        /// and releases/10_spqr.bin (the version) and one zip a file under releases/&lt;version&gt;/.
        /// </summary>
        public static void Publish(string source, string root, string version)
        {
            string releases = Path.Combine(root, "releases");
            string zips = Path.Combine(releases, version);
            Directory.CreateDirectory(zips);
            source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            List<ReleaseFileList> list = new List<ReleaseFileList>();
            using (SHA1 sha1 = SHA1.Create())
            {
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(source.Length);
                    string zipname = relative.Replace(Path.DirectorySeparatorChar, '_') + ".zip";
                    string zip = Path.Combine(zips, zipname);
                    File.Delete(zip);
                    using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                    {
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }

                    list.Add(new ReleaseFileList
                    {
                        CDNRelativePath = zipname,
                        RelativePath = "\\" + relative.Replace(Path.DirectorySeparatorChar, '\\'),
                        SHA1Hash = sha1.ComputeHash(File.ReadAllBytes(file))
                    });
                }
            }

            foreach (string prefix in new[] { "", "10_" })
            {
                ProtoSingletonHelper.ProtoSerializer(list, Path.Combine(releases, prefix + "tempfile.bin"));
                File.WriteAllText(Path.Combine(releases, prefix + "spqr.bin"), version);
            }
        }
    }
}
