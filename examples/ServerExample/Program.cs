using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using MeltaTra.Client;
using MeltaTra.Server;

namespace MeltaTra.Examples
{
    /// <summary>
    /// Plays the server that hosts the plug-in manager: loads the stand-in's seed, starts the sample
    /// plug-in, makes a change and a repository as a client, unloads the plug-in and prints its trace
    /// log and the server log.
    /// </summary>
    public static class Program
    {
        private delegate int LoadSeedFunction(string strPath);
        private delegate SDK.TPCMReturnCode GetStatusFunction(uint nPluginID, out SDK.TPCMPluginStatus tStatus);
        private delegate SDK.TPCMReturnCode SetRequestFunction(uint nPluginID, SDK.TPCMPluginRequest tRequest);

        private static IntPtr s_hLibrary;
        private static string s_strWork;

        public static void Main()
        {
            // The stand-in takes the server's part: it lies next to this program under the SDK's name.
            s_hLibrary = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory,
                (string)typeof(SDK).GetField("DLLNAME", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)));
            s_strWork = Path.Combine(Path.GetTempPath(), "meltatra-server-example", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            string strPlugins = Path.Combine(s_strWork, "plugins");
            Directory.CreateDirectory(strPlugins);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pluginSample.dll"), Path.Combine(strPlugins, "pluginSample.dll"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pluginSample_1.xml"), Path.Combine(strPlugins, "pluginSample_1.xml"));
            string strSeed = Path.Combine(s_strWork, "seed.txt");
            File.WriteAllText(strSeed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.txt")).Replace("{dir}", s_strWork));
            Function<LoadSeedFunction>("STUB_LoadSeed")(strSeed);
            Console.WriteLine("Server state in " + s_strWork);

            new PluginManager().Init(strPlugins);
            uint nPluginID = 0;
            WaitUntil(() => (nPluginID = RegisteredId()) != 0);
            try
            {
                WaitUntil(() => Status(nPluginID) == SDK.TPCMPluginStatus.pluginStatusRunning);
                Console.WriteLine("Plug-in {0} running", nPluginID);
                ActAsClient();
            }
            finally
            {
                // The plug-in's thread keeps the process alive until it is unloaded.
                Function<SetRequestFunction>("PCMSERVER_SetPluginRequest")(nPluginID, SDK.TPCMPluginRequest.pluginRequestHalt);
                WaitUntil(() => Status(nPluginID) == SDK.TPCMPluginStatus.pluginStatusHalted);
                ConnectionFactory.Shutdown();
                Console.WriteLine("Plug-in {0} unloaded", nPluginID);
                Console.WriteLine();
                Console.WriteLine("---- Trace log of the plug-in ----");
                Console.Write(File.ReadAllText(Path.Combine(s_strWork, "data", "SamplePlugin_1", "log.txt")));
                Console.WriteLine("---- Server log ----");
                Console.Write(File.ReadAllText(Path.Combine(s_strWork, "server.log")));
            }
        }

        /// <summary>Submits a new file from the seed's workspace and creates a repository.</summary>
        private static void ActAsClient()
        {
            Connection oConnection = ConnectionFactory.Default;
            Workspace oWorkspace = ConnectionFactory.WorkspaceForPath(Path.Combine(s_strWork, "workspace"));
            SDK.TPCMReturnCode tRet;
            oWorkspace.UpdateToLatest(out tRet);
            string strFile = Path.Combine(oWorkspace.Path, "notes.txt");
            File.WriteAllText(strFile, "Notes\n");
            using (WorkspaceTxn oTxn = oWorkspace.BeginTransaction())
            {
                oTxn.AddFile(strFile);
                oTxn.Commit();
            }
            Console.WriteLine("Submitted: {0}", oWorkspace.LocalChangesets.Default.Submit("Add notes"));
            Console.WriteLine("Created repository: {0}", oConnection.Repositories.CreateNew("Docs").Name);

            // The plug-in picks each event up within about a second.
            string strTrace = Path.Combine(s_strWork, "data", "SamplePlugin_1", "log.txt");
            WaitUntil(() => File.ReadAllText(strTrace).Contains("ReposCreated"));
        }

        /// <summary>The id the server gave the sample plug-in's first instance (its log says it).</summary>
        private static uint RegisteredId()
        {
            string strLog = Path.Combine(s_strWork, "server.log");
            Match oMatch = Regex.Match(File.Exists(strLog) ? File.ReadAllText(strLog) : string.Empty,
                @"pluginSample\.SamplePlugin instance 1 registered as (\d+)");
            return oMatch.Success ? uint.Parse(oMatch.Groups[1].Value) : 0;
        }

        private static SDK.TPCMPluginStatus Status(uint nPluginID)
        {
            SDK.TPCMPluginStatus tStatus;
            Function<GetStatusFunction>("PCMSERVER_GetPluginStatus")(nPluginID, out tStatus);
            return tStatus;
        }

        /// <summary>The plug-in manager looks at a stopped instance every 5 seconds.</summary>
        private static void WaitUntil(Func<bool> fnDone)
        {
            Stopwatch oWatch = Stopwatch.StartNew();
            while (!fnDone())
            {
                if (oWatch.Elapsed.TotalSeconds > 20)
                {
                    throw new TimeoutException("The plug-in did not answer in time");
                }
                Thread.Sleep(100);
            }
        }

        private static T Function<T>(string strName) where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(s_hLibrary, strName));
        }
    }
}
