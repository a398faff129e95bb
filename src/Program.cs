using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;


namespace SupportabilityPackUpdater
{
    class Program
    {
        // to check and download from Obrotro
        static string updaterEXE = "SupportabilityPackUpdater.exe";
        static string updaterZip = "SupportabilityPackUpdater.zip";
        static string logFile = "UpdaterLog.log";
        static long logFileMaxSize = 1000000;   // max 1MB
        static string catalogFile = "catalog.xml";
        static string localTemp;
        static string toolBackupFolder = ".\\Backup";
        // to bypass authentication in the download link when downloading from link in catalog.xml, append string below to url
        static string bypassAuth = "&noAuth=true";

        // statistics
        static int iNewTools = 0;
        static int iNewToolsUpdated = 0;
        static int iFailedUpdate = 0;
        static int iAllTools = 0;
        static int iNewVersions = 0;
        static int iNewVersionsUpdated = 0;

        // options
        static bool bUpdateAll = false;
        static bool bNoBackup = false;
        static int maxDownloadRetry = 5;
        static bool bSkipUpgradeUpdater = false;

        // proxy
        static bool bProxyFound = false;
        static System.Net.IWebProxy webProxy = null;
        static System.Net.NetworkCredential proxyCred = null;

        static string proxyHostAddress = "";
        static string proxyHostPort = "";
        static string proxyUserName = "";
        static string proxyUserPasswd = "";

        static string sysDefaultProxyHostAddress = "";
        static string sysDefaultProxyHostPort = "";

        static SecureString proxyUserPasswdSecureString = new SecureString();
        static GCHandle gcHandle = new GCHandle();
        /// <summary>
        /// Value type: callees receive copies, so nothing they change reaches the caller's
        /// instance.
        /// </summary>
        public struct CatalogTool
        {
            public String name;         // Good name: "SOS and Snapshot Diagnostics Utilities for Obrotro Sessions"
            public String ctx;          // problem site / notes: "http://support.obrotro.com/article/CTX111961"
            public String download;     // download link: "http://support.obrotro.com/article/CTX111961"
            public String path;         // local path in the package. ".\Tools\SOS\"
            public String file;         // file name for the tool: "FindSessions.exe"
            public String timestamp;    // reference time stamp for verification
            public String hash;         // reference MD5 hash for verification
        }

        /// <summary>
        /// A utility to check or download new versions of Obrotro Supportability Pack tools.
        /// </summary>
        /// <param name="args">Refer to DisplayHelpInfo() for command line options</param>
        static void Main(string[] args)
        {
            try
            {
                // Options that take a value read args[argIdx + 1]. Such an option given last
                // throws IndexOutOfRangeException, which the outer catch logs.
                for (int argIdx = 0; argIdx < args.Length;)
                {
                    if (String.Compare(args[argIdx].Trim(), "/download", true) == 0)
                    {
                        bUpdateAll = true;
                        argIdx++;
                        continue;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/replace", true) == 0)
                    {
                        bUpdateAll = true;
                        bNoBackup = true;
                        argIdx++;
                        continue;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/help", true) == 0 || String.Compare(args[argIdx].Trim(), "/?", true) == 0)
                    {
                        DisplayHelpInfo();
                        return;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/skipupgrade", true) == 0)
                    {
                        bSkipUpgradeUpdater = true;
                        argIdx++;
                        continue;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/proxyhost", true) == 0)
                    {
                        proxyHostAddress = args[argIdx+1].Trim();
                        argIdx += 2;
                        continue;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/proxyport", true) == 0)
                    {
                        proxyHostPort = args[argIdx + 1].Trim();
                        argIdx += 2;
                        continue;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/proxyusername", true) == 0)
                    {
                        proxyUserName = args[argIdx + 1].Trim();
                        argIdx += 2;
                        continue;
                    }
                    else if (String.Compare(args[argIdx].Trim(), "/proxyuserpassword", true) == 0)
                    {
                        // pin it in memory in case it's copied elsewhere
                        proxyUserPasswd = args[argIdx + 1].Trim();
                        // The handle stays allocated until CreateSecureStringFromPassword releases
                        // it through FreeGCHandleAndZeroMemory.
                        gcHandle = GCHandle.Alloc(proxyUserPasswd, GCHandleType.Pinned);

                        argIdx += 2;
                        continue;
                    }
                    else
                    {
                        Console.WriteLine("Invalid option {0}. Use /? or /help to find more about usage.", args[argIdx]);
                        return;
                    }
                }

                WriteToLogWithoutTimestamp("");
                WriteToLogWithoutTimestamp("*********************");
                WriteToLog("Copyright©2019 Obrotro Systems, Inc.");
                WriteToLog("Supportability Pack Updater -", "v" + GetAssemblyFileVersion());
                WriteToLog("Command line parameters: ", GetCommandLineOptionString(args));

                Console.WriteLine("Supportability Pack Updater - v{0}", GetAssemblyFileVersion());      
                Console.WriteLine("Use /? or /help to find more about usage.");

                // Must run before ConfigureProxySettings, whose third branch relies on bProxyFound
                // and webProxy set here.
                FindSystemDefaultProxy();
                ConfigureProxySettings();
                // Only a found proxy is tested; without one the run goes direct.
                if (bProxyFound && !TestProxy())
                {
                    Console.WriteLine("Updater quits.");
                    WriteToLog("Updater quits.");
                    return;
                }

                try
                {
                    localTemp = Path.GetTempPath();
                }
                catch (Exception)
                {
                    // Relative fallback under the working directory.
                    localTemp = ".\\tmp\\";
                }

                // catalogFile becomes a full temp path here, before CleanupEnv and DownloadCatalog
                // use it.
                catalogFile = localTemp + catalogFile;
                
                // Also deletes every zip under .\Tools. A failure here is logged and the run
                // continues.
                CleanupEnv();   // remove old catalog and zip files

                VerifyLogFile();    // check if log file exceeds preset max size and move it to backup folder

                // download and then process the catalog file
                bool bFinished = false; // indicates whether to exit the tool with success
                if (DownloadCatalog())
                {
                    bFinished = ProcessCatalog();
                }

                // remove the catalog file
                if (File.Exists(catalogFile))
                    File.Delete(catalogFile);

                // True only after the updater replaced itself; the summary is skipped.
                if (bFinished)   // current updater updated to the newest version. Exit. 
                    return;


                // print out summary
                WriteToLog("Processed : ", iAllTools.ToString());
                WriteToLog("New Versions Found : " + iNewVersions.ToString(), " Updated : " + iNewVersionsUpdated.ToString());
                WriteToLog("New Tools Found : " + iNewTools.ToString(), " Installed : " + iNewToolsUpdated.ToString());

                // bNoBackup is set only together with bUpdateAll, so this branch is the
                // update-mode summary.
                if (bUpdateAll || bNoBackup)
                {
                    Console.WriteLine("\nSummary: Successfully Updated: {0}, Failed to Update: {1}", (iNewVersionsUpdated + iNewToolsUpdated), iFailedUpdate);
                }
                else
                {
                    Console.WriteLine("\nSummary: New Versions Available: {0}, Missing Tools: {1}", iNewVersions, iNewTools);
                }
                
                // suggestion api
                Console.WriteLine("\nThanks for using the Supportability Pack Updater!");
                Console.WriteLine("Please help us improve it by providing feedback at https://feedback.example/supportabilitypack.");

                WriteToLog("Updater exited");
                WriteToLogWithoutTimestamp("\n");
            }
            catch (Exception e)
            {
                WriteToLog("Updater encountered error: ", e.ToString());
                
                // clean up temp files
                if (File.Exists(catalogFile))
                {
                    File.Delete(catalogFile);
                    WriteToLog("Catalog removed");
                }
                if (File.Exists(updaterEXE + ".tmp"))
                {
                    File.Delete(updaterEXE + ".tmp");
                    WriteToLog("tmp file removed");
                }

                WriteToLog("Updater terminated");
                WriteToLogWithoutTimestamp("\n");
            }

        }
        
        /// <summary>
        /// Gets version of the updater
        /// </summary>
        /// <returns>Version string</returns>
        static string GetAssemblyFileVersion()
        {
            string version = String.Empty;
            try
            {
                version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception ex)
            {
                WriteToLog("Get assembly version failed:" + ex.Message);
            }
            return version;
        }

        /// <summary>
        /// Output command line help information
        /// </summary>
        static void DisplayHelpInfo()
        {
            Console.WriteLine("Checks for or downloads new versions of Obrotro Supportability Pack tools in local directory .\\Tools.");
            Console.WriteLine();
            Console.WriteLine("Current Version: v{0}", GetAssemblyFileVersion());
            Console.WriteLine();
            Console.WriteLine("Usage: SupportabilityPackUpdater.exe /option [Optional Parameter]");
            Console.WriteLine();
            Console.WriteLine("  Option:");
            Console.WriteLine("    By default      Provides download links for new tools.");
            Console.WriteLine("    /download       Downloads new tools and backs up outdated tools to .\\Backup.");
            Console.WriteLine("    /replace        Downloads new tools and deletes outdated tools.");
            Console.WriteLine("    /skipupgrade    Do not check for newer version of updater.");
            Console.WriteLine("    /help | /?      Display help information");
            Console.WriteLine();
            Console.WriteLine("  Optional Parameter:");
            Console.WriteLine("    /proxyhost           Specify proxy server address. If not specified, use system default proxy server.");
            Console.WriteLine("    /proxyport           Specify proxy server port. Not optional when proxyhost is present.");
            Console.WriteLine("    /proxyusername       Specify username if proxy server requires authentication.");
            Console.WriteLine("    /proxyuserpassword   Specify password if proxy server requires authentication. Not optional when proxyusername is present.");
            Console.WriteLine();
            Console.WriteLine("WARNING: Always verify you've downloaded genuine Obrotro binaries before running them. ");
        }

       
        /// <summary>
        /// Cleans up working environment of the updater
        /// </summary>
        static void CleanupEnv()
        {
            try
            {
                if (File.Exists(catalogFile))
                {
                    File.Delete(catalogFile);
                    WriteToLog("Old catalog deleted");
                }

                if (File.Exists(localTemp + "catalog.zip"))
                {
                    File.Delete(localTemp + "catalog.zip");
                    WriteToLog("Old catalog zip deleted");
                }

                // leftover zips are the tool packages unpacked under .\Tools; other zips in the working folder are the user's
                var zipFiles = Directory.Exists("Tools") ? Directory.EnumerateFiles("Tools", "*.zip", SearchOption.AllDirectories) : new string[0];
                foreach(var zipFile in zipFiles)
                {
                    File.Delete(zipFile);
                    WriteToLog("Leftover zip deleted: ", zipFile);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Couldn't delete the old catalog.xml. Please delete it manually and try SupportabilityPackUpdater.exe again.");
                WriteToLog("Couldn't delete the old catalog.xml, ERROR: ", e.ToString());
                return;
            }
        }

        /// <summary>
        /// Reads password input in the command line
        /// </summary>
        static void ReadPasswordFromCommandline()
        {
            // Keys are not echoed. Enter ends input, Backspace on an empty buffer is ignored, and
            // every other key is appended as its KeyChar.
            while (true)
            {
                //ReadKey the user input one input at a time
                ConsoleKeyInfo passKeyInfo = Console.ReadKey(true);

                //If the Key is Enter, it means the user is finished his input we break outside loop
                if (passKeyInfo.Key == ConsoleKey.Enter)
                {
                    break;
                }

                //If its Backspace we just remove a Character from the Password SecureString
                if (passKeyInfo.Key == ConsoleKey.Backspace)
                {
                    if (proxyUserPasswdSecureString.Length > 0)
                    {
                        proxyUserPasswdSecureString.RemoveAt(proxyUserPasswdSecureString.Length - 1);
                    }

                }
                //Else we just append a Character to the Password SecureString
                else
                {
                    proxyUserPasswdSecureString.AppendChar(passKeyInfo.KeyChar);
                }

            }
        }

        /// <summary>
        /// Frees memory referred to by handle and zeros the memory
        /// </summary>
        /// <param name="gcHandle">GC handle to memory to be freed</param>
        /// <param name="length">length of memory to be freed in Bytes</param>
        static void FreeGCHandleAndZeroMemory(GCHandle gcHandle, int length)
        {
            // A default GCHandle (no password passed) is not allocated, so nothing happens.
            if (gcHandle.IsAllocated)
            {
                IntPtr pointer = gcHandle.AddrOfPinnedObject();
                byte[] bzero = new byte[length];
                // Writes length bytes starting at the pinned object's data address, so length must
                // not exceed the object's size in bytes.
                Marshal.Copy(bzero, 0, pointer, bzero.Length);   // zero the memory
                pointer = IntPtr.Zero;
                Array.Clear(bzero, 0, bzero.Length);
                bzero = null;
                gcHandle.Free(); // free the GC handle
            }
        }

        /// <summary>
        /// Copies the plain text password into a secure string
        /// </summary>
        static void CreateSecureStringFromPassword()
        {
            try
            {
                // Copied character by character before finally clears the plain text.
                foreach (char c in proxyUserPasswd)
                {
                    proxyUserPasswdSecureString.AppendChar(c);
                }
            }
            finally // delete plain text password from memory
            {
                // The length is in bytes, and .NET chars are UTF-16 at two bytes each. An
                // 8-character password clears 16 bytes.
                FreeGCHandleAndZeroMemory(gcHandle, proxyUserPasswd.Length * 2);
                proxyUserPasswd = "";
            }
        }

        
        /// <summary>
        /// Gets proxy and option settings from command line
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>Proxy and option settings as a concatenated string</returns>
        static string GetCommandLineOptionString(string[] args)
        {
            // The password is never added, so the logged command line carries no secret.
            string commandLineOption = "";

            if (bUpdateAll)
            {
                if (bNoBackup)
                    commandLineOption += "/replace ";
                else
                    commandLineOption += "/download ";
            }
            if (bSkipUpgradeUpdater)
            {
                commandLineOption += "/skipupgrade ";
            }

            if (proxyHostAddress.Length > 0)
            {
                commandLineOption += String.Format("/proxyhost {0} ", proxyHostAddress);
            }
            if (proxyHostPort.Length > 0)
            {
                commandLineOption += String.Format("/proxyport {0} ", proxyHostPort);
            }
            if (proxyUserName.Length > 0)
            {              
                commandLineOption += String.Format("/proxyusername {0} ", proxyUserName);
            }

            return commandLineOption;
        }

        /// <summary>
        /// Configures the proxy setting of the updater based on command line input. 
        /// Defaults to system proxy setting.
        /// </summary>
        static void ConfigureProxySettings()
        {
            // explicit proxy mode
            if (proxyHostAddress.Length > 0 && proxyHostPort.Length > 0 && proxyUserName.Length == 0 && (proxyUserPasswd.Length == 0))
            {
                webProxy = new WebProxy(proxyHostAddress, Int32.Parse(proxyHostPort));
                bProxyFound = true;
            }
            else if (proxyHostAddress.Length > 0 && proxyHostPort.Length > 0 && proxyUserName.Length > 0)    // explicit proxy mode with authentication
            {
                // With no password on the command line, it is read from the console instead.
                if (proxyUserPasswd.Length == 0)
                {
                    // read password from commandline
                    Console.Write("Enter password for user {0} on proxy server {1}: ", proxyUserName, proxyHostAddress);
                    ReadPasswordFromCommandline();

                    Console.WriteLine();
                }
                else
                {
                    // create secure string from proxyUserPasswd and zero the proxyUserPasswd
                    CreateSecureStringFromPassword();
                }

                webProxy = new WebProxy(proxyHostAddress, Int32.Parse(proxyHostPort));
                proxyCred = new NetworkCredential(proxyUserName, proxyUserPasswdSecureString);
                webProxy.Credentials = proxyCred;
                bProxyFound = true;
            }
            else if (bProxyFound && proxyHostAddress.Length == 0 && proxyHostPort.Length == 0 && proxyUserName.Length > 0)    // passes in credential to use system default proxy
            {
                if (proxyUserPasswd.Length == 0)
                {
                    // read password from commandline
                    Console.Write("Enter password for user {0} on system default proxy {1}: ", proxyUserName, sysDefaultProxyHostAddress);
                    ReadPasswordFromCommandline();

                    Console.WriteLine();
                }
                else
                {
                    // create secure string from proxyUserPasswd and zero the proxyUserPasswd
                    CreateSecureStringFromPassword();
                }

                proxyCred = new NetworkCredential(proxyUserName, proxyUserPasswdSecureString);
                webProxy.Credentials = proxyCred;
            }
            else if (proxyHostAddress.Length == 0 && proxyHostPort.Length == 0 && proxyUserName.Length == 0 && proxyUserPasswd.Length == 0)    // default behavior
            {
                return;
            }
            else    // invalid arguments
            {
                Console.WriteLine("Ignore invalid arguments passed to the updater. Please refer to /help for usage information.");
                WriteToLog("Ignore invalid arguments passed to the updater. Please refer to /help for usage information.");
            }
        }

        /// <summary>
        /// Finds the system default proxy setting in the system and configures the updater's proxy accordingly.
        /// </summary>
        static void FindSystemDefaultProxy()
        {
            string spURL = "https://" + "support.obrotro.com";

            System.Net.WebRequest urlRequest = System.Net.WebRequest.Create(spURL);
            urlRequest.Timeout = 5000;  // timeout in milli-sec
            urlRequest.Proxy = System.Net.WebRequest.GetSystemWebProxy();

            string proxyHost = urlRequest.Proxy.GetProxy(urlRequest.RequestUri).Host;
            int proxyPort = urlRequest.Proxy.GetProxy(urlRequest.RequestUri).Port;

            // GetProxy returns the target URI itself when no proxy applies, so a host equal to the
            // target means a direct connection.
            if (spURL == "https://" + proxyHost)
            {
                bProxyFound = false;
                return;
            }

            Console.WriteLine("System default proxy found, {0}:{1}", proxyHost, proxyPort);
            WriteToLog("System default proxy found, " + proxyHost + ":" + proxyPort);
            webProxy = new WebProxy(proxyHost, proxyPort);
            sysDefaultProxyHostAddress = proxyHost;
            sysDefaultProxyHostPort = proxyPort.ToString();
            bProxyFound = true;
        }

        /// <summary>
        /// Tests proxy connectivity
        /// </summary>
        /// <returns>Returns true if proxy setting is verified by connecting to Obrotro.com.</returns>
        static bool TestProxy()
        {
            string username = "Not specified";

            if (webProxy == null) 
            {
                Console.WriteLine("No proxy setup found. Please refer to /help to pass proxy settings via command line.");
                WriteToLog("No proxy setup found. Please refer to /help to pass proxy settings via command line.");
                return false;
            }

            if (proxyCred != null) 
            {
                webProxy.Credentials = proxyCred;
                username = proxyCred.UserName;
            }

            string url = "https://" + "support.obrotro.com";

            System.Net.WebRequest urlRequest = System.Net.WebRequest.Create(url);
            urlRequest.Timeout = 5000;  // timeout in milli-sec
            urlRequest.Proxy = webProxy;
            try
            {
                string proxyHost = webProxy.GetProxy(urlRequest.RequestUri).Host;
                int proxyPort = webProxy.GetProxy(urlRequest.RequestUri).Port;
                // A proxy that bypasses the target returns the target itself. This counts as a
                // pass, and no request is sent.
                if (url == "https://" + proxyHost)
                {
                    Console.WriteLine("No default proxy found in the system.");
                    WriteToLog("No default proxy found in the system.");
                    return true;
                }

                string log = string.Format("Testing proxy setting -> host:{0}, port:{1}, username:{2}", proxyHost, proxyPort, username);
                Console.WriteLine(log);
                
                // GetResponse throws WebException on failure, caught below. Other exception types
                // go to Main's catch.
                urlRequest.GetResponse().Close();
                Console.WriteLine("Proxy test succeeded.");
                WriteToLog("Proxy test succeeded.");
                WriteToLog(log);
                return true;
            }
            catch (WebException e)
            {
                Console.WriteLine("Proxy test failed: " + e.Message);
                WriteToLog("Proxy test failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// If current log file exceeds preset max size, move it to backup   folder
        /// </summary>
        static void VerifyLogFile()
        {
            if (File.Exists(logFile))
            {
                FileInfo fileinfo = new FileInfo(logFile);
                // The limit is 1,000,000 bytes. The moved file gets a yyyyMMddHHmmss stamp in its
                // name, and the next write starts a fresh log.
                if (fileinfo.Length > logFileMaxSize)
                {
                    DateTime localTime = DateTime.Now.ToLocalTime();
                    if (!Directory.Exists(toolBackupFolder))
                    {
                        Directory.CreateDirectory(toolBackupFolder);
                    }

                    File.Move(logFile, toolBackupFolder + "\\" + "UpdaterLog" + localTime.ToString("yyyyMMddHHmmss") + ".log");
                }
            }
        }

        /// <summary>
        /// Writes to log file for diagnostic purpose
        /// Creates log files if not exist
        /// </summary>
        static private void WriteToLog(string logString, string logString1 = null, string logString2 = null)
        {   // write log file for debugging
            try
            {
                // AppendText creates the file if it is missing.
                using (StreamWriter w = File.AppendText(logFile))
                {
                    DateTime localTime = DateTime.Now.ToLocalTime();
                    
                    w.WriteLine("{0} : {1} {2} {3}", localTime.ToString(), logString, logString1, logString2);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("***ERROR*** Failed to write to the log file");
                // Rethrown, so a failed log write aborts the caller; inside Main's catch it
                // escapes Main.
                throw e;
            }
        }

        /// <summary>
        /// Write to log file without diagnostic info (timestamps, errors, etc.)
        /// Use in summary in End of Run: Program()
        /// </summary>
        /// <param name="logString"></param>
        /// <param name="logString1"></param>
        /// <param name="logString2"></param>
        static private void WriteToLogWithoutTimestamp(string logString, string logString1 = null, string logString2 = null)
        {   // write log file for debugging
            try
            {
                using (StreamWriter w = File.AppendText(logFile))
                {
                    w.WriteLine("{0} {1} {2}", logString, logString1, logString2);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("***ERROR*** Failed to write to the log file");
                throw e;
            }
        }


        static bool DownloadCatalog()
        {
            WriteToLog("Getting the catalog from Obrotro.com");
            
            string url = "https://" + "ctxsym.obrotro.com/supportabilitypack/";
            string filename = "catalog.zip";
            string ctxUrl = url + filename;
            filename = localTemp + "catalog.zip";
            try
            {   
                WebClient webClient = new WebClient();
                if (bProxyFound)
                    webClient.Proxy = webProxy;
                // doesn't need to remove the same catalog file because the extracting location is temp folder which is empty
                webClient.DownloadFile(ctxUrl, filename);

                // ZipFile.ExtractToDirectory throws when a file it would write already exists, so
                // the previous catalog.xml must go first.
                if (File.Exists(catalogFile))
                {
                    File.Delete(catalogFile);
                    WriteToLog("Old catalog removed");
                }
                ZipFile.ExtractToDirectory(filename, localTemp);   // catalog.xml from the zip file is extracted to the temp folder

                // remove the zip file and leave the xml file in the temp folder to be processed later
                if (File.Exists(filename)) File.Delete(filename);
                
                return true;
            }
            catch (Exception e) // connection failed   or   zip file replace failed
            {
                if (File.Exists(filename)) File.Delete(filename);
                if (File.Exists(catalogFile)) File.Delete(catalogFile);
                WriteToLog("Failed to get update info from obrotro.com, Error: ", e.ToString());
                WriteToLog("Please check your Internet connection or try again later. STOP.");
                Console.WriteLine("Failed to get update info from Obrotro. Error:{0}\nPlease check your Internet connection or try again later. STOP.", e.Message);

                return false;
            }
        }

        static bool DownloadNewUpdater(string updaterURL)
        {            
            try
            {
                // tolerate TLS 1.2 so it can successfully request to Content Delivery Network (CDN) of the download URLs
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                if (File.Exists(updaterZip))
                    File.Delete(updaterZip);
                WebClient webClient = new WebClient();
                if (bProxyFound)
                    webClient.Proxy = webProxy;
                webClient.DownloadFile(updaterURL + bypassAuth, updaterZip);
                WriteToLog("Updater downloaded");

                // Removed before extraction because ExtractToDirectory does not overwrite; the
                // caller has already moved the running copy to .tmp.
                if (File.Exists(updaterEXE))
                    File.Delete(updaterEXE); // delete the old version
                ZipFile.ExtractToDirectory(updaterZip, ".");
                if (File.Exists(updaterZip))
                    File.Delete(updaterZip);    // delete the zip file after extracting
                return true;
            }
            catch (Exception e) // connection failed   or   zip file replace failed
            {
                if (File.Exists(updaterZip))
                {
                    File.Delete(updaterZip);
                    WriteToLog("Removed updater zip");
                }
                WriteToLog("Failed to get new Updater, Error: ", e.ToString());
                Console.WriteLine("Failed to get new version of SupportabilityPackUpdater.exe");
                Console.WriteLine("Go to {0} to download it yourself. ", updaterURL);

                return false;
            }
        }

        /// <summary>
        /// Returns the MD5 hash of a local file in lower case
        /// </summary>
        /// <param name="fileName">Path to the file</param>
        /// <returns>32-character, lower case hex</returns>
        static private string GetMd5HashFromFile(string fileName)
        {
            byte[] fileData = File.ReadAllBytes(fileName);
            // Reads the whole file into memory. "x2" gives two lowercase hex digits per byte, so
            // 16 bytes become 32 characters.
            byte[] hash = MD5.Create().ComputeHash(fileData);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Checks that a tool path from the catalog resolves to a folder below the local .\Tools folder
        /// </summary>
        /// <param name="path">Tool path from the catalog</param>
        /// <returns>Returns true if the path lies below the Tools folder</returns>
        static private bool IsInsideToolsFolder(string path)
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            // Both paths resolve against the current directory, so the check is relative to
            // wherever the updater is started from.
            string baseDir = Path.GetFullPath("Tools").TrimEnd(Path.DirectorySeparatorChar) + sep;
            string fullPath = Path.GetFullPath(path.Trim());
            if (!fullPath.EndsWith(sep))
                fullPath += sep;
            // The length test rejects the Tools folder itself. The separator added to both sides
            // keeps a sibling such as ".\ToolsX" from matching. Example: with Tools at
            // C:\pack\Tools\, ".\Tools\SOS" passes, but ".\Tools" and ".\ToolsX\" fail.
            return fullPath.Length > baseDir.Length && fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Processes the catalog file, including checking updates and updating the newer tools
        /// </summary>
        /// <returns>Returns true if the updater itself has been updated to newest version. New updater should restart to be loaded into memory and update the other tools in the package. </returns>
        static bool ProcessCatalog()
        {
            WriteToLog("Processing the catalog");
            bool bAllUpToDate = true;   // used to flag if all tools are up to date
            bool bFinished = false;  // used to flag if the updater should exit when updater updates itself
            bool bSuppUpdaterErr = false;
            string HashFromCatalog = "";
            string LocalUpdaterHash = "";

            // process the catalog file
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            // Fragment conformance lets the catalog hold several top-level elements. Whitespace,
            // comments and processing instructions are dropped so the sequential reads below land
            // on elements.
            XmlReader catalogReader = XmlReader.Create(catalogFile, settings);

            // CatalogTool is a struct, so each ProcessATool and UpdateATool call gets its own
            // copy. This instance is reused, and its fields are overwritten for every tool and
            // file.
            CatalogTool tool = new CatalogTool();       // tools from Obrotro web for comparison
            CatalogTool UpdaterTool = new CatalogTool();    // the Updater info in the catalog, if it's newer, update it

            // used for timestamp verification
            DateTime LocalLastModifiedTime;
            DateTime CatalogModifiedTime;
            DateTime timeStart = new DateTime(1970, 1, 1); // starting time for unix style timestamps
            long TimeStamp;
            int UTC = 0;    // offset in seconds applied to the catalog timestamp

            bool bNeedToUpdateCurrentUpdater = false;


            // first check tool Name to locate the tools in the catalog.xml.
            // at the end, validate tool by filename

            if (!bSkipUpgradeUpdater)   // configuration option: skip updater version check
            {
                try
                {
                    // first check for updater update
                    Console.WriteLine("\nChecking obrotro.com for new version of SupportabilityPackUpdater.exe...");

                    // name, ctx, download and path are read in this fixed order, as for tools.
                    if (catalogReader.ReadToFollowing("updater") && catalogReader.ReadToDescendant("name"))
                    {
                        UpdaterTool.name     = catalogReader.ReadElementContentAsString().Trim();
                        UpdaterTool.ctx      = catalogReader.ReadElementContentAsString().Trim();
                        UpdaterTool.download = catalogReader.ReadElementContentAsString().Trim();
                        UpdaterTool.path     = catalogReader.ReadElementContentAsString().Trim();

                        // Only affects the time written to the log; the version decision uses the
                        // hash.
                        UTC = 14400;    // 4 hours offset to the stored timestamp

                        if (UpdaterTool.name == "Supportability Pack Updater") 
                            bNeedToUpdateCurrentUpdater = true;
                        else 
                            bNeedToUpdateCurrentUpdater = false;
                         
                        // The timestamp and hash are read straight after filename, so they must
                        // follow it in that order.
                        if (catalogReader.ReadToFollowing("filename"))
                        {
                            string fileName = catalogReader.ReadElementContentAsString();
                            if (String.Compare(fileName.Trim(), updaterEXE, StringComparison.CurrentCultureIgnoreCase) == 0) // to check SupportabilityPackUpdater.exe
                            {                                
                                string timestampInCatalog = catalogReader.ReadElementContentAsString();
                                HashFromCatalog = catalogReader.ReadElementContentAsString();

                                WriteToLog("Updater: ", fileName);
                                //timestamp verification
                                long.TryParse(timestampInCatalog, out TimeStamp);
                                CatalogModifiedTime = timeStart.AddSeconds(TimeStamp - UTC);
                                // True here means the updater entry was found and its filename
                                // matched. It stays false when the entry or a matching filename is
                                // missing, or when reading threw before this point.
                                bSuppUpdaterErr = true;

                                if (File.Exists(updaterEXE))
                                {
                                    LocalLastModifiedTime = File.GetLastWriteTime(updaterEXE);
                                    LocalUpdaterHash = GetMd5HashFromFile(updaterEXE);

                                    WriteToLog(" ", HashFromCatalog + "  ", CatalogModifiedTime.ToString());
                                    WriteToLog(" ", LocalUpdaterHash + "  ", LocalLastModifiedTime.ToString());

                                    // check MD5 hash instead of timestamp
                                    if (String.Compare(LocalUpdaterHash.Trim(), HashFromCatalog.Trim(), true) != 0) // if the hash are different
                                    {
                                        Console.WriteLine("New version found for SupportabilityPackUpdater.exe");
                                        WriteToLog("  New version found for SupportabilityPackUpdater.exe");

                                        // Self-update needs update mode and a download link under
                                        // the support host prefix. Otherwise only the ctx page is
                                        // shown.
                                        if (bUpdateAll && UpdaterTool.download.StartsWith("https://support.obrotro.com/", StringComparison.CurrentCultureIgnoreCase))  // if in update mode, update updater
                                        {
                                            Console.Write("Press Y to download the new Updater or any other key to skip: ");
                                            if (Console.ReadKey().Key == ConsoleKey.Y)
                                            {
                                                Console.WriteLine();
                                                WriteToLog("Updater download link valid");
                                                if (File.Exists(updaterEXE + ".tmp"))
                                                    File.Delete(updaterEXE + ".tmp");
                                                // The running executable is moved aside first, since
                                                // Windows lets a running image be renamed but not
                                                // deleted or overwritten. The .tmp copy is restored
                                                // if the download fails, and Main's catch removes it
                                                // after an exception.
                                                File.Move(updaterEXE, updaterEXE + ".tmp");

                                                if (DownloadNewUpdater(UpdaterTool.download))
                                                {
                                                    if (!Directory.Exists(toolBackupFolder))
                                                    {
                                                        Directory.CreateDirectory(toolBackupFolder);
                                                        WriteToLog("Tool backup folder created");
                                                    }
                                                    DateTime localTime = DateTime.Now.ToLocalTime();
                                                    // The stamp is appended after the ".exe" extension.
                                                    File.Move(updaterEXE + ".tmp", toolBackupFolder + "\\" + updaterEXE + localTime.ToString("yyyyMMddHHmmss"));

                                                    Console.WriteLine("{0} has been updated to new version. Please verify and re-launch.", updaterEXE);
                                                    WriteToLog(updaterEXE, "has been updated to new version. Please verify and re-launch.\n");
                                                    catalogReader.Close();
                                                    bFinished = true;
                                                    // Returns true at once; Main then exits without the
                                                    // summary, and the user relaunches the new updater.
                                                    return bFinished;
                                                }
                                                else
                                                {
                                                    File.Move(updaterEXE + ".tmp", updaterEXE); // upgrading failed, recover the original updater so the updater won't be failed or locked by copy process
                                                }
                                            }
                                            else
                                            {
                                                Console.WriteLine("\nDownloading cancelled.");
                                                Console.WriteLine("Get the new version from {0}", UpdaterTool.ctx);
                                                WriteToLog("  Downloading cancelled. Get new version of", updaterEXE, "at " + UpdaterTool.ctx);
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("Get the new version from {0}", UpdaterTool.ctx);
                                            WriteToLog("  Get new version of", updaterEXE, "at " + UpdaterTool.ctx);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("SupportabilityPackUpdater.exe is up to date.");
                                        WriteToLog("  SupportabilityPackUpdater.exe is up to date.");

                                        // Marks "up to date" only; the flag is cleared again
                                        // before the tool loop.
                                        bFinished = true;
                                    }
                                }
                                else    // local file not exist
                                {
                                    Console.WriteLine("Failed to find {0} in current directory.", updaterEXE);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error encountered while checking for new version of SupportabilityPackUpdater.exe");
                    WriteToLog("Error encountered : ", e.ToString());
                }

            }
            else   // configuration option: skip updater version check
            {
                bSuppUpdaterErr = true;
                // do nothing about supportabilitypackupdater.exe version    
                Console.WriteLine("\nSkip checking obrotro.com for new version of SupportabilityPackUpdater.exe.");
                WriteToLog("Skip checking obrotro.com for new version of SupportabilityPackUpdater.exe.");
            }


            if (!bSuppUpdaterErr)
            {
                // Failed to find the SupportabilityPackUpdater.exe info
                Console.WriteLine("Failed to get new version info of SupportabilityPackUpdater.exe");
                WriteToLog("Failed to get new version info of SupportabilityPackUpdater.exe - invalid catalog data");
            }




            // then check the updates of other tools in the path
            Console.WriteLine("\nChecking obrotro.com for new versions of Supportability Pack tools in local directory .\\Tools");

            // bFinished was set when the updater is already current. It is cleared here so Main
            // still prints the summary. ProcessCatalog returns true only after the updater has
            // replaced itself.
            if (bFinished)
            {
                // the updater is up to date, go on checking the other tools
                bFinished = false;
            }
            else
            {
                if (bNeedToUpdateCurrentUpdater)
                {
                    // if still here after checking updater version, the updater hasn't been updated. 
                    Console.WriteLine("SupportabilityPackUpdater.exe not updated");
                    WriteToLog("SupportabilityPackUpdater.exe not updated");
                }    
            }

            // If the updater check was skipped, the reader is still at the start of the catalog.
            // Otherwise it continues from where that check stopped, so tools listed before the
            // updater entry are passed over.
            while (catalogReader.ReadToFollowing("tool"))
            {

                iAllTools++;

                // name, ctx, download and path are read back to back, so these four elements must
                // come first and in this order. A tool without a name element is counted in
                // iAllTools but not checked.
                if (catalogReader.ReadToDescendant("name"))
                {
                    tool.name     = catalogReader.ReadElementContentAsString().Trim();
                    tool.ctx      = catalogReader.ReadElementContentAsString().Trim();
                    tool.download = catalogReader.ReadElementContentAsString().Trim();
                    tool.path     = catalogReader.ReadElementContentAsString().Trim();
                }
                else
                {
                    WriteToLog("  Failed to get catalog info for this tool");
                    continue;
                }

                WriteToLog(tool.name);     // diag Write Tool Name

                // If a tool is a folder containing multiple files, name and other elements appear only once and file element will appear multiple times.
                while (catalogReader.IsStartElement("file") || catalogReader.ReadToNextSibling("file"))
                {

                    // filename, timestamp and hash are read in that fixed order, so each file
                    // element must list them in exactly this sequence.
                    catalogReader.ReadToFollowing("filename");
                    
                    string fn = catalogReader.ReadElementContentAsString();

                    // check if there's file in subfolder
                    if (fn.EndsWith("/"))
                    {
                        catalogReader.ReadToNextSibling("hash");
                        catalogReader.Skip();// skip subfolder
                    }
                    else
                    {

                        // Strips a leading ".\" so the name can be appended to the tool path, e.g.
                        // ".\bin\x.exe" becomes "bin\x.exe".
                        if (fn.StartsWith(".\\"))
                        {
                            fn = fn.Substring(2);
                        }

                        tool.file = fn;
                        tool.timestamp = catalogReader.ReadElementContentAsString();    // Unix Timestamp UTC
                        tool.hash = catalogReader.ReadElementContentAsString();

                        WriteToLog(" ", tool.file);     // diag Write Tool File name

                        int needupdate = ProcessATool(tool);

                        // if outdated: Mark it
                        if (needupdate == 1)    // new version available
                        {
                            // Counted once per tool, since the break below stops at the first
                            // outdated file.
                            iNewVersions++;
                            if (bUpdateAll)
                            {
                                Console.WriteLine("\nNew Version Available: {0}", tool.name);    // only display the tool name and skip file name for simpler output
                                if (UpdateATool(tool))
                                {
                                    bAllUpToDate = false;
                                    iNewVersionsUpdated++;
                                    break;
                                }
                                else
                                {
                                    bAllUpToDate = false;
                                    iFailedUpdate++;
                                    break;
                                }
                            }
                            else
                            {
                                bAllUpToDate = false;
                                Console.WriteLine("\nNew Version Available: {0}", tool.name);    // only display the tool name and skip file name for simpler output
                                Console.WriteLine(tool.ctx);
                                WriteToLog("  Please get the latest from ", tool.ctx);
                                break;    // no need to check other files
                            }
                        }
                        else if (needupdate == 2)    // new tool
                        {
                            iNewTools++;
                            if (bUpdateAll)
                            {
                                Console.WriteLine("\nTool Missing: {0}", tool.name);
                                if (UpdateATool(tool))
                                {
                                    bAllUpToDate = false;
                                    iNewToolsUpdated++;
                                    break;
                                }
                                else
                                {
                                    bAllUpToDate = false;
                                    iFailedUpdate++;
                                    break;
                                }
                            }
                            else
                            {
                                bAllUpToDate = false;
                                Console.WriteLine("\nTool Missing: {0}", tool.name);
                                Console.WriteLine(tool.ctx);
                                WriteToLog("  Please get new tool from ", tool.ctx);
                                break;    // no need to check other files
                            }
                        } // else needupdate == 0: skip that one: no need to update

                    }
                }
            }

            if (bAllUpToDate)
            {
                Console.WriteLine("All tools are up to date!");
                WriteToLog("All tools are up to date!");
            }

            catalogReader.Close();
            return bFinished;
        }

        /// <summary>
        /// Checks if a tool is out of date
        /// </summary>
        /// <param name="catalogTool">Reference info from catalog</param>
        /// <returns>Returns 1 if local tool is outdated, 2 if tool doesn't exist in local folder, else 0.</returns>
        static int ProcessATool(CatalogTool catalogTool)
        {
            // compare local file timestamps and MD5 hash with provided info
            int needToUpdate = 0;

            // used for timestamp verification
            DateTime LocalLastModifiedTime;
            DateTime CatalogLastModifiedTime;
            DateTime timeStart = new DateTime(1970, 1, 1); // starting time for unix style timestamps
            long TimeStamp;
            int UTC = 14400;    // 4 hours offset in seconds applied to the catalog timestamp
            string LocalFileMd5Hash;

            // A timestamp that does not parse leaves TimeStamp at 0. The derived time is only
            // written to the log; the decision rests on the MD5 hash alone.
            long.TryParse(catalogTool.timestamp, out TimeStamp);
            // Example: a catalog value of 14400 gives exactly timeStart; 18000 gives one hour
            // after it.
            CatalogLastModifiedTime = timeStart.AddSeconds(TimeStamp - UTC);

            // Path and file are joined without a separator, so the catalog path has to end with
            // one, e.g. ".\Tools\SOS\" + "FindSessions.exe".
            string fn = catalogTool.path + catalogTool.file;

            // A missing tool folder yields 2 (new tool). An existing folder with a missing file
            // yields 1, since a tool can span several files and only some may be present.
            if (!Directory.Exists(catalogTool.path))
            {
                WriteToLog("  NEED to get the new tool - tool folder not found: ", catalogTool.path);
                needToUpdate = 2;
            }
            else if (File.Exists(fn))
            {
                LocalLastModifiedTime = File.GetLastWriteTime(fn);
                LocalFileMd5Hash = GetMd5HashFromFile(fn);

                WriteToLog(" ", catalogTool.hash + "  ", CatalogLastModifiedTime.ToString());
                WriteToLog(" ", LocalFileMd5Hash + "  ", LocalLastModifiedTime.ToString());

                // check MD5 instead of timestamp
                if (String.Compare(LocalFileMd5Hash.Trim(), catalogTool.hash.Trim(), true) != 0) // if the hash are different
                {
                    WriteToLog("  NEED to update the tool - new version found");
                    needToUpdate = 1;
                }
                else
                {
                    WriteToLog("  No need to update the tool");
                }
            }
            else
            {
                WriteToLog("  NEED to update the tool - local tool file missing: ", fn);
                // tool file not in the local folder
                // one tool is associated with multiple files: some may exist but others not 
                needToUpdate = 1;
            }

            return needToUpdate;
        }

        /// <summary>
        /// Updates a single tool
        /// </summary>
        /// <param name="toolForUpdate">Tool info reference from catalog</param>
        static bool UpdateATool(CatalogTool toolForUpdate)
        {
            bool bUpdateSucceed = false;
            try
            {
                // Runs before anything is deleted or moved, so a catalog path outside .\Tools
                // never reaches Directory.Delete or Directory.Move below.
                if (!IsInsideToolsFolder(toolForUpdate.path))
                {
                    WriteToLog("  Tool path invalid: ", toolForUpdate.path);
                    Console.WriteLine("Failed to get latest version: {0}", toolForUpdate.name);
                    return false;
                }

                DateTime updateTime = DateTime.Now.ToLocalTime();

                // backup old version
                // only backup the old tool when the tool folder exists
                if (Directory.Exists(toolForUpdate.path))
                {
                    // /replace deletes the whole tool folder recursively; nothing is kept.
                    if(bNoBackup)
                    {
                        // recursively delete the folder instead of individual tools under it                       
                        Directory.Delete(toolForUpdate.path, true); // delete current tool dir with all files and folders under it
                        WriteToLog("  Existing tool removed");
                    }
                    else
                    {
                        // get tool folder name for backup folder naming 
                        string newToolBackupFolder;
                        string newToolBackupPath;
                        
                        if (toolForUpdate.path.Trim().EndsWith("/"))
                        {
                            int lastIdx = toolForUpdate.path.Trim().LastIndexOf('/');
                            newToolBackupFolder = toolForUpdate.path.Remove(lastIdx);
                        }
                        else
                            newToolBackupFolder = toolForUpdate.path;

                        newToolBackupFolder += updateTime.ToString("yyyyMMddHHmmss");

                        // create backup folder with structure as the original .\Tools: the package contents rather than the Updater
                        if (!Directory.Exists(toolBackupFolder))
                        {
                            Directory.CreateDirectory(toolBackupFolder);
                        }

                        // parse current tool path for backup statement
                        newToolBackupPath = toolBackupFolder + newToolBackupFolder.TrimStart().Substring("/Tools".Length + 1);

                        // The directory back up is created when it's not existing.
                        // Otherwise it throws Exception
                        Directory.Move(toolForUpdate.path, newToolBackupPath);

                        WriteToLog("  Existing tool backed up to:", newToolBackupPath);
                    }
                }

                // Recreated empty because ZipFile.ExtractToDirectory throws when a file it would
                // write already exists.
                Directory.CreateDirectory(toolForUpdate.path);     // after backing up the existing tool dir, create a new tool dir in local dir to receive the latest download

                // download and check the download, retried for a configurable max number of retries if failed
                int iRetry = 0;
                // At most maxDownloadRetry (5) attempts in total. iRetry rises on a failed
                // download and on a hash mismatch alike, and leaving the loop this way keeps
                // bUpdateSucceed false.
                while (iRetry < maxDownloadRetry)
                {
                    if (DownloadATool(toolForUpdate))
                    {
                        // Only a result of 1 (hash still differs or a file is still missing)
                        // triggers a retry; any other result counts as installed.
                        if (ProcessATool(toolForUpdate) == 1)
                        {
                            // update fails try to download and update again
                            string strRetry = string.Format("Downloaded tool \"{0}\" is likely to contain incorrect content. Retry {1}", toolForUpdate.name, ++iRetry);
                            Console.WriteLine(strRetry);
                            WriteToLog("  " + strRetry);


                            // delete files and folders under the old path.
                            DirectoryInfo dir = new DirectoryInfo(toolForUpdate.path.Trim());
                            foreach (FileInfo file in dir.GetFiles()) file.Delete();
                            foreach (DirectoryInfo subDir in dir.GetDirectories()) subDir.Delete(true); 


                            Thread.Sleep(500);

                            continue;
                        }
                        else
                        {
                            bUpdateSucceed = true;
                            Console.WriteLine("Latest version installed at {0}", toolForUpdate.path);
                            break;
                        }
                    }
                    else
                    {
                        // ignore the error and proceed checking other tools
                        bUpdateSucceed = false;
                        Console.WriteLine("Failed to get latest version: {0}", toolForUpdate.name);
                        Thread.Sleep(500);

                        string strRetry = string.Format("Retry {0}: Download {1} again. ", ++iRetry, toolForUpdate.name);
                        Console.WriteLine(strRetry);
                        WriteToLog("  " + strRetry);
                    }
                }
            }
            catch (Exception e)
            {
                WriteToLog("  Failed to update, Error:");
                WriteToLogWithoutTimestamp(e.ToString());
                Console.WriteLine("Failed to get latest version: {0}", toolForUpdate.name);
                bUpdateSucceed = false;
            }
            return bUpdateSucceed;
        }

        /// <summary>
        /// Download one tool and processes the package, including extracting zips
        /// </summary>
        /// <param name="toolForDownload">CatalogTool info for the current file</param>
        /// <returns></returns>
        static bool DownloadATool(CatalogTool toolForDownload)
        {
            bool bDownloadSucceed = false;

            // tolerate TLS 1.2 so it can successfully request to Content Delivery Network (CDN) of the download URLs
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            WebClient webClient = new WebClient();
            if (bProxyFound)
                webClient.Proxy = webProxy;

            try
            {
                // Only links under the support host prefix are fetched; the comparison ignores
                // case.
                if (!toolForDownload.download.StartsWith("https://support.obrotro.com/", StringComparison.CurrentCultureIgnoreCase))
                {
                    WriteToLog("  Tool download link invalid. ");
                    return false;
                }

                string fileName;
                int lastIdx = toolForDownload.download.LastIndexOf('/');
                // The local name is the last '/' segment of the link, taken before the bypass
                // suffix is added. A link ending in "/tool.zip" is saved as "tool.zip".
                fileName = toolForDownload.download.Substring(lastIdx + 1).Trim();    // get file/package name from url in catalog

                // The file is first written to the working directory, so an empty name, invalid
                // characters, "." or ".." are refused.
                if (fileName.Length == 0 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName == "." || fileName == "..")
                {
                    WriteToLog("  Tool download link invalid. ");
                    return false;
                }

                webClient.DownloadFile(toolForDownload.download + bypassAuth, fileName);  // to bypass authentication in download link


                // move downloaded tool package to target dir
                string newFilePath;
                // A '/' is added only when the catalog path lacks one.
                if (toolForDownload.path.Trim().EndsWith("/"))
                {
                    newFilePath = toolForDownload.path.Trim() + fileName;
                }
                else
                {
                    newFilePath = toolForDownload.path.Trim() + "/" + fileName;   // path is valid as defined in catalog
                }

                // File.Move throws if the target exists.
                if (File.Exists(newFilePath))
                {
                    File.Delete(newFilePath);
                }

                File.Move(fileName, newFilePath);
                WriteToLog("  Tool downloaded");

                // extract package
                if (newFilePath.Trim().EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Extracted into the freshly emptied tool folder; nested zips are then
                    // searched for anywhere below it.
                    ZipFile.ExtractToDirectory(newFilePath, toolForDownload.path);
                    File.Delete(newFilePath); // delete the Zip package
                    
                    var zipFiles = Directory.EnumerateFiles(toolForDownload.path, "*.zip", SearchOption.AllDirectories);
                    foreach(var zipFile in zipFiles)
                    {
                        // Extract the zipped files to their zip file locations. i.e. bin.zip to the bin folder
                        string unzipPath;
                        // Extraction can create sub-folders joined with '\' below a catalog path
                        // written with '/', so the later of the two separators wins.
                        lastIdx = zipFile.LastIndexOf('/');
                        if (zipFile.LastIndexOf('\\') > lastIdx)    // sub-folders may be joined with \ after a catalog path with /
                        {
                            lastIdx = zipFile.LastIndexOf('\\');
                        }
                        // The trailing separator is kept. A path with neither '/' nor '\' gives
                        // lastIdx -1 and an empty unzipPath, which the next check skips.
                        unzipPath = zipFile.Substring(0, lastIdx + 1).Trim();  // get zip directory for extracting the target zip file.

                        if (unzipPath.Length >= 1) // Always should be TRUE.  ZIP installs use ...\ as the root folder
                        {

                            // check if there are other zip files in the same directory 
                            int countZipFile = Directory.GetFiles(unzipPath, "*.zip", SearchOption.TopDirectoryOnly).Length;

                            // If the containing folder lacks other zip files, the zipped files are extracted to the target zip file. (no sub-folder constructed under the target folder) i.e. zip file bin.zip to the bin folder
                            // Else, the zipped files are extracted to a sub-folder named as the same as the target zip file. i.e. zip file bin.zip to the bin\bin folder.
                            // Condition "countZipFile > 1" is added to tolerate different zip archive structures.
                            if (countZipFile > 1)
                            {
                                string subpath = zipFile.Substring(0, zipFile.Length - 4); //remove the ".zip"
                                ZipFile.ExtractToDirectory(zipFile, subpath);
                            } else // (countZipFile == 1)  extract each zip to the folder of the zip
                            {
                                ZipFile.ExtractToDirectory(zipFile, unzipPath);
                            }
                        }
                    }

                    // delete all zip files. Iterate again after extracting all zip files as older EnumerateFiles() includes sub-directories
                    foreach (var zipFile in zipFiles)
                    {
                        File.Delete(zipFile);
                    }
                    WriteToLog("  Zip files deleted");

                    bDownloadSucceed = true;
                }
                else // Other types
                {
                    // other types of packages
                    // record that it's special to handle and skip
                    WriteToLog("  Downloaded tool file type not supported");
                }
            }
            catch (Exception e)
            {
                WriteToLog("  Failed to download tool, Error: ");
                WriteToLogWithoutTimestamp(e.ToString());
                bDownloadSucceed = false;
            }

            return bDownloadSucceed;
        }
    }
}
