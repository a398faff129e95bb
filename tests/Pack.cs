/*
 * Builds a throwaway pack for one test: a temp root with pack, site and tmp folders, a copy of the
 * built updater, and a python3 server process on a loopback port that serves the site folder.
 * Tests put the catalog and tool files into the site folder with Catalog, Tool and SiteFile, lay
 * out local files with PackFile, then call Run. Run starts the updater under Mono in the pack
 * folder, with TMPDIR pointing at tmp. Dispose stops the server and deletes the root. The assembly
 * attribute makes xUnit run the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SupportabilityPackUpdater.Tests
{
    /// <summary>
    /// A fresh pack folder that holds the built updater, a site folder served by the stand-in of the
    /// Obrotro sites on a free port, and a temp folder of its own (TMPDIR) for the updater's catalog.
    /// </summary>
    sealed class Pack : IDisposable
    {
        const string Updater = "SupportabilityPackUpdater.exe";
        /// <summary>
        /// Looks up this assembly's AssemblyMetadataAttribute by key, and Single throws unless
        /// exactly one matches; it supplies the paths of the built updater and of the python server
        /// script.
        /// </summary>
        static string Metadata(string key) =>
            typeof(Pack).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

        /// <summary>
        /// The field initializer runs before the constructor body, so every Pack has its own unique
        /// root, and Dispose removes that root whole.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("updater-test-").FullName;
        readonly Process standIn;
        public readonly string Dir, Site, Temp;
        public readonly int Port;

        public Pack(string auth = null)
        {
            Dir = Directory.CreateDirectory(Path.Combine(root, "pack")).FullName;
            Site = Directory.CreateDirectory(Path.Combine(root, "site")).FullName;
            Temp = Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName;
            // The updater is copied, so self-upgrades and backups change only this pack's copy.
            File.Copy(Metadata("UpdaterExe"), Path.Combine(Dir, Updater));
            Directory.CreateDirectory(Path.Combine(Site, "support.obrotro.com"));   // the site's root, for the proxy test

            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so the server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var start = new ProcessStartInfo("python3", new[] { Metadata("StandIn"), "--port", Port.ToString(), "--site", Site });
            start.RedirectStandardOutput = true;
            if (auth != null) { start.ArgumentList.Add("--auth"); start.ArgumentList.Add(auth); }
            standIn = Process.Start(start);
            // Blocks until the server prints its first line; a null means its output closed
            // without a line, so the server did not come up.
            if (standIn.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("the stand-in of the Obrotro sites did not start");
        }

        /// <summary>
        /// Points the updater's proxy at the server process itself, so its requests for every host
        /// go through that process.
        /// </summary>
        public string Proxy => $"/proxyhost 127.0.0.1 /proxyport {Port}";
        /// <summary>
        /// The lowercase hex MD5 of the pack's exe is the form used for catalog hashes; giving it
        /// to Catalog makes the updater count itself as current.
        /// </summary>
        public string ExeHash => Md5(File.ReadAllBytes(Path.Combine(Dir, Updater)));
        public string Log => File.ReadAllText(Path.Combine(Dir, "UpdaterLog.log"));

        /// <summary>
        /// ToHexString returns uppercase hex, so it is lowercased to match the catalog form.
        /// </summary>
        public static string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();

        /// <summary>
        /// Creates any missing parent folders first; returns the path so callers can check that
        /// file later.
        /// </summary>
        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string PackFile(string path, string text) => Write(Path.Combine(Dir, path), text);
        /// <summary>
        /// Site files go below the folder named after the host that serves tool downloads.
        /// </summary>
        public string SiteFile(string path, string text) => Write(Path.Combine(Site, "support.obrotro.com", path), text);

        /// <summary>Serves a catalog with the updater's hash and the given tool entries.</summary>
        public void Catalog(string updaterHash, string tools) =>
            Write(Path.Combine(Site, "ctxsym.obrotro.com/supportabilitypack/catalog/catalog.xml"),
                "<catalog><updater><name>Supportability Pack Updater</name><ctx>https://support.obrotro.com/article/UPDATER</ctx>" +
                "<download>https://support.obrotro.com/tools/SupportabilityPackUpdater.zip</download><path>./</path>" +
                $"<file><filename>{Updater}</filename><timestamp>1785542400</timestamp><hash>{updaterHash}</hash></file></updater>" +
                tools + "</catalog>");

        /// <summary>
        /// A tool entry at ./Tools/NAME/, downloaded from the site folder tools/NAME; a file whose content
        /// is null is a sub-folder entry.
        /// </summary>
        public string Tool(string name, params (string file, string content)[] files)
        {
            var xml = new StringBuilder($"<tool><name>{name}</name><ctx>https://support.obrotro.com/article/{name}</ctx>" +
                $"<download>https://support.obrotro.com/tools/{name}.zip</download><path>./Tools/{name}/</path>");
            foreach (var (file, content) in files)
            {
                // A null content writes no file, so the entry only names a folder.
                if (content != null)
                    SiteFile($"tools/{name}/{file}", content);
                // File.WriteAllText writes UTF-8 without a BOM, so this hash matches the served
                // file. For example, ("bin/Find.txt", "find 2") writes tools/NAME/bin/Find.txt and
                // gets the MD5 of those six bytes.
                string hash = content == null ? "" : Md5(Encoding.UTF8.GetBytes(content));
                xml.Append($"<file><filename>{file}</filename><timestamp>1785542400</timestamp><hash>{hash}</hash></file>");
            }
            return xml.Append("</tool>").ToString();
        }

        /// <summary>
        /// Runs the updater from the pack folder under Mono and returns what it prints. Keys, when given,
        /// are typed on a terminal of its own.
        /// </summary>
        public string Run(string args, string keys = null, string httpProxy = null)
        {
            // With keys, util-linux script -qec runs the mono command under a pseudo-terminal and
            // discards its typescript to /dev/null, so the updater reads the keys as typed input.
            var start = keys == null ? new ProcessStartInfo("mono", $"{Updater} {args}")
                : new ProcessStartInfo("script", new[] { "-qec", $"mono {Updater} {args}", "/dev/null" });
            start.WorkingDirectory = Dir;
            start.RedirectStandardOutput = true;
            start.RedirectStandardInput = true;
            // Proxy variables inherited from the test host are removed, so only the httpProxy
            // argument can give the updater a system default proxy.
            foreach (string name in new[] { "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "all_proxy", "no_proxy" })
                start.Environment.Remove(name);
            if (httpProxy != null)
                start.Environment["http_proxy"] = httpProxy;
            // Asks Mono to map Windows-style path case and separators onto this file system.
            start.Environment["MONO_IOMAP"] = "all";
            // The updater's temp catalog lands in this pack's tmp folder, where tests can check
            // that it is cleaned up.
            start.Environment["TMPDIR"] = Temp;

            using var process = Process.Start(start);
            // Reading starts before any input is written, so a full output pipe cannot stall the
            // updater.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(keys ?? "");
            // Closing input means a prompt that reads more than the given keys gets end of input
            // rather than waiting.
            process.StandardInput.Close();
            // After 60 seconds the updater and its children are killed; the pending read then ends
            // with whatever was printed.
            if (!process.WaitForExit(60000))
                process.Kill(true);
            // Line ends are made \n so assertions work whether output came through the
            // pseudo-terminal or a pipe.
            return output.Result.Replace("\r\n", "\n");
        }

        public void Dispose()
        {
            // The server's process tree is killed and awaited before the root is deleted, so its
            // folders are no longer in use.
            standIn.Kill(true);
            standIn.WaitForExit();
            Directory.Delete(root, true);
        }
    }
}
