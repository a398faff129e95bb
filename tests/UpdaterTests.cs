/*
 * Drives the updater end to end, one job per test. Each test builds a fresh Pack, serves a catalog
 * and tool files, lays out local pack files, runs the updater with command-line options and
 * sometimes typed keys, then asserts on the printed output, on UpdaterLog.log, and on the files
 * left in the pack, Backup and temp folders. Most runs pass p.Proxy, so every request reaches the
 * served site folder through the local server.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SupportabilityPackUpdater.Tests
{
    /// <summary>The jobs of the updater, run as a user runs them, against the stand-in of the Obrotro sites.</summary>
    public class UpdaterTests
    {
        /// <summary>
        /// This is the catalog's updater hash in tests that expect the updater to report a new
        /// version of itself.
        /// </summary>
        static readonly string NoHash = new string('0', 32);

        [Fact]
        public void HelpPrintsUsageWithVersionAndDoesNothingElse()
        {
            using var p = new Pack();
            // Help prints the version and usage, and the missing log file shows it ends before
            // logging starts.
            string output = p.Run("/?");
            Assert.Contains("Current Version: v1.0.0.0", output);
            Assert.Contains("Usage: SupportabilityPackUpdater.exe /option [Optional Parameter]", output);
            Assert.False(File.Exists(Path.Combine(p.Dir, "UpdaterLog.log")));
        }

        [Fact]
        public void InvalidOptionEnds()
        {
            using var p = new Pack();
            // The whole output is this single line, so an unknown option stops the run before any
            // check or logging.
            Assert.Equal("Invalid option /check. Use /? or /help to find more about usage.\n", p.Run("/check"));
            Assert.False(File.Exists(Path.Combine(p.Dir, "UpdaterLog.log")));
        }

        [Fact]
        public void CheckReportsOutdatedAndMissingToolsAndLogs()
        {
            using var p = new Pack();
            // Scout exists only in the catalog, SOS has a local Find.txt of "find 1" against a
            // catalog hash of "find 2", and Cmd matches exactly, giving one missing, one outdated
            // and one current tool.
            p.Catalog(p.ExeHash,
                p.Tool("Scout", ("Scout.txt", "scout 2")) +
                p.Tool("SOS", ("bin/", null), ("bin/Find.txt", "find 2")) +
                p.Tool("Cmd", ("cmd.txt", "cmd")));
            p.PackFile("Tools/SOS/bin/Find.txt", "find 1");
            p.PackFile("Tools/Cmd/cmd.txt", "cmd");

            // Without a job option the run only checks: nothing is downloaded, and the matching
            // Cmd is never named.
            string output = p.Run(p.Proxy);
            Assert.Contains("SupportabilityPackUpdater.exe is up to date.", output);
            Assert.Contains("\nNew Version Available: SOS\nhttps://support.obrotro.com/article/SOS\n", output);
            Assert.Contains("\nTool Missing: Scout\nhttps://support.obrotro.com/article/Scout\n", output);
            Assert.DoesNotContain("Cmd", output);
            Assert.DoesNotContain("All tools are up to date!", output);
            Assert.Contains("Summary: New Versions Available: 1, Missing Tools: 1", output);
            // The log counts all three tools, including the current one that the console leaves
            // out.
            Assert.Contains("Processed :  3", p.Log);
            Assert.False(Directory.Exists(Path.Combine(p.Dir, "Tools/Scout")));
            // The catalog downloaded into TMPDIR is not left behind after the run.
            Assert.False(File.Exists(Path.Combine(p.Temp, "catalog.xml")));
        }

        [Fact]
        public void DownloadBacksUpOutdatedToolsAndInstallsMissingOnes()
        {
            using var p = new Pack();
            p.Catalog(p.ExeHash,
                p.Tool("SOS", ("bin/", null), ("bin/Find.txt", "find 2"), ("ReadMe.txt", "read me")) +
                p.Tool("Scout", ("Scout.txt", "scout")));
            // the SOS zip holds bin/bin.zip, which is extracted into bin
            string bin = Path.Combine(p.Site, "support.obrotro.com/tools/SOS/bin");
            // The zip is made from bin's contents and then moved into a re-created empty bin, so
            // the served folder holds bin/bin.zip in place of bin/Find.txt.
            ZipFile.CreateFromDirectory(bin, bin + ".zip");
            Directory.Delete(bin, true);
            Directory.CreateDirectory(bin);
            File.Move(bin + ".zip", Path.Combine(bin, "bin.zip"));
            p.PackFile("Tools/SOS/bin/Find.txt", "find 1");

            string output = p.Run("/download " + p.Proxy);
            Assert.Contains("\nNew Version Available: SOS\nLatest version installed at ./Tools/SOS/\n", output);
            Assert.Contains("\nTool Missing: Scout\nLatest version installed at ./Tools/Scout/\n", output);
            Assert.Contains("Summary: Successfully Updated: 2, Failed to Update: 0", output);
            // /download moves the outdated SOS folder to a single Backup folder matching SOS2*;
            // the old file stays there while the new one is installed, and no zip is left anywhere
            // under Tools.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(p.Dir, "Backup"), "SOS2*"));
            Assert.Equal("find 1", File.ReadAllText(Path.Combine(backup, "bin/Find.txt")));
            Assert.Equal("find 2", File.ReadAllText(Path.Combine(p.Dir, "Tools/SOS/bin/Find.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(p.Dir, "Tools"), "*.zip", SearchOption.AllDirectories));

            // A second check-only run finds both tools current.
            Assert.Contains("All tools are up to date!", p.Run(p.Proxy));
        }

        [Fact]
        public void ReplaceDeletesOutdatedTools()
        {
            using var p = new Pack();
            p.Catalog(p.ExeHash, p.Tool("Scout", ("Scout.txt", "scout 2")));
            p.PackFile("Tools/Scout/Scout.txt", "scout 1");
            p.PackFile("Tools/Scout/old.txt", "old");

            // /replace installs the new version, removes files the catalog does not list
            // (old.txt), and creates no Backup folder.
            string output = p.Run("/replace " + p.Proxy);
            Assert.Contains("Summary: Successfully Updated: 1, Failed to Update: 0", output);
            Assert.Equal("scout 2", File.ReadAllText(Path.Combine(p.Dir, "Tools/Scout/Scout.txt")));
            Assert.False(File.Exists(Path.Combine(p.Dir, "Tools/Scout/old.txt")));
            Assert.False(Directory.Exists(Path.Combine(p.Dir, "Backup")));
        }

        [Fact]
        public void SkipUpgradeSkipsTheUpdaterCheckOnly()
        {
            using var p = new Pack();
            p.Catalog(NoHash, p.Tool("Scout", ("Scout.txt", "scout")));

            // With /skipupgrade the catalog's differing updater hash is never compared, yet the
            // tool check still runs.
            string output = p.Run("/skipupgrade " + p.Proxy);
            Assert.Contains("Skip checking obrotro.com for new version of SupportabilityPackUpdater.exe.", output);
            Assert.DoesNotContain("New version found", output);
            Assert.Contains("Tool Missing: Scout", output);
        }

        [Fact]
        public void UpdaterUpgradesItselfOnYAndChecksToolsOnAnyOtherKey()
        {
            using var p = new Pack();
            p.Catalog(NoHash, p.Tool("Scout", ("Scout.txt", "scout")));
            p.SiteFile("tools/SupportabilityPackUpdater/SupportabilityPackUpdater.exe", "new updater");
            string exe = Path.Combine(p.Dir, "SupportabilityPackUpdater.exe");
            byte[] old = File.ReadAllBytes(exe);

            // The typed "n" declines the upgrade; the run goes on to install Scout and leaves the
            // exe byte for byte unchanged.
            string output = p.Run("/download " + p.Proxy, "n");
            Assert.Contains("New version found for SupportabilityPackUpdater.exe", output);
            Assert.Contains("Downloading cancelled.", output);
            Assert.Contains("Latest version installed at ./Tools/Scout/", output);
            Assert.Equal(old, File.ReadAllBytes(exe));

            // With "Y", the exe is replaced by the served file and the old bytes go to Backup, and
            // the run stops before the tool check so the new updater can be re-launched.
            output = p.Run("/download " + p.Proxy, "Y");
            Assert.Contains("SupportabilityPackUpdater.exe has been updated to new version. Please verify and re-launch.", output);
            Assert.DoesNotContain("Checking obrotro.com for new versions of Supportability Pack tools", output);
            Assert.Equal("new updater", File.ReadAllText(exe));
            string backup = Assert.Single(Directory.GetFiles(Path.Combine(p.Dir, "Backup"), "SupportabilityPackUpdater.exe2*"));
            Assert.Equal(old, File.ReadAllBytes(backup));
        }

        [Fact]
        public void ProxyWithCredentialsFromOptionOrPromptAndRefusedWhenWrong()
        {
            // The server is started requiring the credentials given to Pack, so only proxy
            // requests carrying them succeed.
            using var p = new Pack("ann:secret");
            p.Catalog(p.ExeHash, p.Tool("Scout", ("Scout.txt", "scout")));

            string output = p.Run(p.Proxy + " /proxyusername ann /proxyuserpassword secret");
            Assert.Contains($"Testing proxy setting -> host:127.0.0.1, port:{p.Port}, username:ann\nProxy test succeeded.", output);
            Assert.Contains("Tool Missing: Scout", output);

            // Without a password option the updater prompts for one; the terminal's Enter arrives
            // as "\r".
            output = p.Run(p.Proxy + " /proxyusername ann", "secret\r");
            Assert.Contains("Enter password for user ann on proxy server 127.0.0.1: ", output);
            Assert.Contains("Proxy test succeeded.", output);
            Assert.Contains("Tool Missing: Scout", output);

            // A wrong password gets a 407 during the proxy test, and the run quits before any tool
            // is named.
            output = p.Run(p.Proxy + " /proxyusername ann /proxyuserpassword wrong");
            Assert.Contains("Proxy test failed: (407) Proxy Authentication Required\nUpdater quits.", output);
            Assert.DoesNotContain("Scout", output);
        }

        [Fact]
        public void SystemDefaultProxyIsFoundAndTakesCredentials()
        {
            using var p = new Pack("ann:secret");
            p.Catalog(p.ExeHash, p.Tool("Scout", ("Scout.txt", "scout")));

            // No proxy options are given, so the updater picks up http_proxy as the system default
            // proxy and adds the given credentials to it.
            string output = p.Run("/proxyusername ann /proxyuserpassword secret", httpProxy: $"http://127.0.0.1:{p.Port}");
            Assert.Contains($"System default proxy found, 127.0.0.1:{p.Port}", output);
            Assert.Contains("Proxy test succeeded.", output);
            Assert.Contains("Tool Missing: Scout", output);
        }

        [Fact]
        public void InvalidProxyArgumentsAreIgnored()
        {
            using var p = new Pack();
            p.Catalog(p.ExeHash, p.Tool("Scout", ("Scout.txt", "scout")));

            // /proxyhost without /proxyport is reported and ignored; the run falls back to
            // http_proxy and still checks tools.
            string output = p.Run("/proxyhost 127.0.0.1", httpProxy: $"http://127.0.0.1:{p.Port}");
            Assert.Contains("Ignore invalid arguments passed to the updater. Please refer to /help for usage information.", output);
            Assert.Contains("Tool Missing: Scout", output);
        }

        [Fact]
        public void UnreachableProxyQuits()
        {
            using var p = new Pack();
            // The proxy test against loopback port 1 fails, and the run quits before the tool
            // check starts.
            string output = p.Run("/proxyhost 127.0.0.1 /proxyport 1");
            Assert.Contains("Proxy test failed: ", output);
            Assert.Contains("Updater quits.", output);
            Assert.DoesNotContain("Checking obrotro.com", output);
        }

        [Fact]
        public void LargeLogIsMovedToBackup()
        {
            using var p = new Pack();
            p.Catalog(p.ExeHash, "");
            // A log of 1,000,001 characters is large enough to be rotated: it moves to Backup as
            // UpdaterLog2*.log with its content kept at the start, and a fresh, small log is
            // begun.
            p.PackFile("UpdaterLog.log", new string('x', 1000001));

            p.Run(p.Proxy);
            string moved = Assert.Single(Directory.GetFiles(Path.Combine(p.Dir, "Backup"), "UpdaterLog2*.log"));
            Assert.StartsWith(new string('x', 1000001), File.ReadAllText(moved));
            Assert.True(new FileInfo(Path.Combine(p.Dir, "UpdaterLog.log")).Length < 100000);
        }

        [Fact]
        public void StartCleansOldCatalogAndLeftoverZips()
        {
            using var p = new Pack();
            p.Catalog(p.ExeHash, "");
            // A stale catalog in TMPDIR is deleted and logged at start; a zip under Tools is
            // removed, but a zip at the pack root is kept.
            Pack.Write(Path.Combine(p.Temp, "catalog.xml"), "<catalog/>");
            string leftover = p.PackFile("Tools/Scout/left.zip", "zip");
            string mine = p.PackFile("mine.zip", "mine");

            p.Run(p.Proxy);
            Assert.Contains("Old catalog deleted", p.Log);
            Assert.False(File.Exists(leftover));
            Assert.True(File.Exists(mine));
        }

        [Fact]
        public void GuardsRefuseBadPathsLinksAndDownloads()
        {
            using var p = new Pack();
            // Each of the three tools hits a different guard: Outside's path leaves ./Tools/, Off
            // downloads from a different host, and Bad's served content won't match its hash.
            p.Catalog(p.ExeHash,
                p.Tool("Outside", ("o.txt", "o")).Replace("./Tools/Outside/", "./Outside/") +
                p.Tool("Off", ("off.txt", "off")).Replace("https://support.obrotro.com/tools/Off.zip", "https://ctxsym.obrotro.com/tools/Off.zip") +
                p.Tool("Bad", ("bad.txt", "bad")));
            // This overwrites the file that Tool wrote, so Bad's downloaded content no longer
            // matches the catalog's hash.
            p.SiteFile("tools/Bad/bad.txt", "not the catalog's");

            string output = p.Run("/download " + p.Proxy);
            // The refused path fails the tool at once and creates no folder outside Tools.
            Assert.Contains("\nTool Missing: Outside\nFailed to get latest version: Outside\n", output);
            Assert.Contains("Tool path invalid:  ./Outside/", p.Log);
            Assert.False(Directory.Exists(Path.Combine(p.Dir, "Outside")));
            Assert.Contains("Tool download link invalid.", p.Log);
            // A refused link and a hash mismatch are each retried up to five times, never a sixth,
            // and then counted as failures.
            Assert.Contains("Retry 5: Download Off again.", output);
            Assert.Contains("Downloaded tool \"Bad\" is likely to contain incorrect content. Retry 5", output);
            Assert.DoesNotContain("Retry 6", output);
            Assert.Contains("Summary: Successfully Updated: 0, Failed to Update: 3", output);
        }

        [Fact]
        public void MissingCatalogEndsTheRun()
        {
            using var p = new Pack();
            // No catalog was written, so the server answers 404 and the run ends before checking
            // tools.
            string output = p.Run(p.Proxy);
            Assert.Contains("Failed to get update info from Obrotro. Error:The remote server returned an error: (404) Not Found.", output);
            Assert.DoesNotContain("Checking obrotro.com", output);
        }
    }
}
