/*
 * Drives a PluginManager over five config files for one sample plug-in. It learns each instance's
 * server id from the server log and steers the instances through the server's exported status and
 * request functions. Before Init, the test copies pluginSample.dll into a plugins folder, writes
 * the configs and saves a plug-in assembly that cannot load. It then waits for the instances to
 * register and checks their statuses as requests are set and configs rewritten. Every instance is
 * halted in finally, and the trace files and server log are read last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using System.Threading;
using MeltaTra.Client;
using MeltaTra.Server;
using Xunit;

namespace MeltaTra.Tests
{
    /// <summary>
    /// Plays the server that hosts the plug-in manager. PluginManager scans every assembly that any
    /// Init call has loaded, so Init runs once in this process: one test, several instances at once.
    /// </summary>
    public class PluginManagerTests
    {
        /// <summary>
        /// The test reads server.log and the instance trace folders under StandIn.Folder, which
        /// {dir} is expected to resolve to.
        /// </summary>
        private const string Seed = @"
server|localhost|7301
pluginpath|{dir}/data
serverlog|{dir}/server.log
repos|1|Main|255
";

        /// <summary>
        /// Delegate shapes for the server functions that StandIn.Export fetches by exported name.
        /// </summary>
        private delegate SDK.TPCMReturnCode GetStatusFunction(uint nPluginID, out SDK.TPCMPluginStatus tStatus);
        private delegate SDK.TPCMReturnCode GetRequestFunction(uint nPluginID, out SDK.TPCMPluginRequest tRequest);
        private delegate SDK.TPCMReturnCode SetRequestFunction(uint nPluginID, SDK.TPCMPluginRequest tRequest);

        /// <summary>
        /// The log is read again on every access, so each poll sees the lines written since the
        /// last one.
        /// </summary>
        private static string ServerLog
        {
            get { return File.ReadAllText(Path.Combine(StandIn.Folder, "server.log")); }
        }

        /// <summary>
        /// The instance number becomes the N in pluginSample_N.xml, and the given elements are
        /// wrapped in a Config root.
        /// </summary>
        private static void WriteConfig(string strFolder, int nInstance, string strElements)
        {
            // Written beside and moved in, so that the manager never reads a half-written file.
            string strPath = Path.Combine(strFolder, string.Format("pluginSample_{0}.xml", nInstance));
            File.WriteAllText(strPath + ".new", "<Config>" + strElements + "</Config>");
            // Passing true lets this replace an existing config, which the test uses to rewrite
            // instances 5 and 1.
            File.Move(strPath + ".new", strPath, true);
        }

        /// <summary>The server's ids of the registered instances, by instance number.</summary>
        private static Dictionary<int, uint> Registered()
        {
            // A later log line for the same instance overwrites an earlier one. For example,
            // "pluginSample.SamplePlugin instance 3 registered as 7" sets mapIds[3] to 7.
            Dictionary<int, uint> mapIds = new Dictionary<int, uint>();
            foreach (Match oMatch in Regex.Matches(ServerLog, @"pluginSample\.SamplePlugin instance (\d+) registered as (\d+)"))
            {
                mapIds[int.Parse(oMatch.Groups[1].Value)] = uint.Parse(oMatch.Groups[2].Value);
            }
            return mapIds;
        }

        private static SDK.TPCMPluginStatus Status(uint nPluginID)
        {
            SDK.TPCMPluginStatus tStatus;
            // Any return code other than pcmSuccess fails the test here, before the status is
            // used.
            Assert.Equal(SDK.TPCMReturnCode.pcmSuccess, StandIn.Export<GetStatusFunction>("PCMSERVER_GetPluginStatus")(nPluginID, out tStatus));
            return tStatus;
        }

        private static void Request(uint nPluginID, SDK.TPCMPluginRequest tRequest)
        {
            // The return code is not checked. Outcomes are observed through the status instead.
            StandIn.Export<SetRequestFunction>("PCMSERVER_SetPluginRequest")(nPluginID, tRequest);
        }

        /// <summary>The manager polls a stopped instance every 5 seconds.</summary>
        private static void WaitFor(uint nPluginID, SDK.TPCMPluginStatus tStatus)
        {
            Stopwatch oWatch = Stopwatch.StartNew();
            // 15 seconds allows three of the manager's 5-second polls. On timeout, the final
            // assert reports the last status seen.
            while (Status(nPluginID) != tStatus && oWatch.Elapsed.TotalSeconds < 15)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(tStatus, Status(nPluginID));
        }

        [Fact]
        public void InitRunsEachInstanceAsItsConfigAndTheServersRequestsSay()
        {
            StandIn.Load(Seed);
            string strFolder = Path.Combine(StandIn.Folder, "plugins");
            string strData = Path.Combine(StandIn.Folder, "data");
            Directory.CreateDirectory(strFolder);
            // pluginSample.dll must sit in the test output folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pluginSample.dll"), Path.Combine(strFolder, "pluginSample.dll"));
            WriteConfig(strFolder, 1, "<Enabled>true</Enabled><EnableLog>true</EnableLog><Repository>Main</Repository>");
            WriteConfig(strFolder, 2, "<Enabled>true</Enabled><EnableLog>true</EnableLog><Repository>Missing</Repository>");
            WriteConfig(strFolder, 3, "<EnableLog>true</EnableLog>");
            WriteConfig(strFolder, 4, "<Enabled>maybe</Enabled><EnableLog>true</EnableLog>");
            // Instance 5 is enabled and names no Repository, unlike instances 1 and 2.
            WriteConfig(strFolder, 5, "<Enabled>true</Enabled><EnableLog>true</EnableLog>");
            // A plug-in file whose type needs an assembly that is not there is skipped.
            PersistedAssemblyBuilder oMissing = new PersistedAssemblyBuilder(new AssemblyName("Missing"), typeof(object).Assembly);
            TypeBuilder oBase = oMissing.DefineDynamicModule("Missing").DefineType("Base", TypeAttributes.Public);
            oBase.CreateType();
            PersistedAssemblyBuilder oBroken = new PersistedAssemblyBuilder(new AssemblyName("pluginBroken"), typeof(object).Assembly);
            oBroken.DefineDynamicModule("pluginBroken").DefineType("Broken", TypeAttributes.Public, oBase).CreateType();
            oBroken.Save(Path.Combine(strFolder, "pluginBroken.dll"));

            // Init still returns true with the unloadable file present. Only the log records that
            // file.
            Assert.True(new PluginManager().Init(strFolder));
            try
            {
                // Each instance registers from its own thread.
                Stopwatch oWatch = Stopwatch.StartNew();
                // Five registrations are given 5 seconds, and the count is asserted afterwards.
                while (Registered().Count < 5 && oWatch.Elapsed.TotalSeconds < 5)
                {
                    Thread.Sleep(100);
                }
                Dictionary<int, uint> mapIds = Registered();
                Assert.Equal(5, mapIds.Count);
                WaitFor(mapIds[1], SDK.TPCMPluginStatus.pluginStatusRunning);
                WaitFor(mapIds[5], SDK.TPCMPluginStatus.pluginStatusRunning);
                // OnStart returning false: Failed, and the manager asks for Disable itself.
                WaitFor(mapIds[2], SDK.TPCMPluginStatus.pluginStatusError);
                SDK.TPCMPluginRequest tRequest;
                // Instance 2 names repository Missing. Its pending request is read back to show
                // the manager asked for Stop.
                StandIn.Export<GetRequestFunction>("PCMSERVER_GetPluginRequest")(mapIds[2], out tRequest);
                Assert.Equal(SDK.TPCMPluginRequest.pluginRequestStop, tRequest);

                // Disable stops the first; a config written anew stops the fifth.
                Request(mapIds[1], SDK.TPCMPluginRequest.pluginRequestStop);
                // Rewriting the config with Enabled false stops instance 5 with no request from
                // the server.
                WriteConfig(strFolder, 5, "<Enabled>false</Enabled><EnableLog>true</EnableLog>");
                WaitFor(mapIds[1], SDK.TPCMPluginStatus.pluginStatusStopped);
                WaitFor(mapIds[5], SDK.TPCMPluginStatus.pluginStatusStopped);
                // Without a true Enabled, the Start request that each instance gets does nothing.
                Assert.Equal(SDK.TPCMPluginStatus.pluginStatusStopped, Status(mapIds[3]));
                Assert.Equal(SDK.TPCMPluginStatus.pluginStatusStopped, Status(mapIds[4]));
                // Halting 2–5 leaves only instance 1 to be restarted. The finally block halts
                // every instance again anyway.
                foreach (int nInstance in new int[] { 2, 3, 4, 5 })
                {
                    Request(mapIds[nInstance], SDK.TPCMPluginRequest.pluginRequestHalt);
                }

                // This second start produces the second OnStart counted in instance 1's trace.
                Request(mapIds[1], SDK.TPCMPluginRequest.pluginRequestStart);
                WaitFor(mapIds[1], SDK.TPCMPluginStatus.pluginStatusRunning);
                // A config file caught half-written leaves the instance running and answering.
                WriteConfig(strFolder, 1, "<Enabled>true");
            }
            finally
            {
                // All halt requests are sent before any wait, so the instances halt together
                // instead of each taking up to 15 seconds in turn.
                foreach (uint nPluginID in Registered().Values)
                {
                    Request(nPluginID, SDK.TPCMPluginRequest.pluginRequestHalt);
                }
                foreach (uint nPluginID in Registered().Values)
                {
                    WaitFor(nPluginID, SDK.TPCMPluginStatus.pluginStatusHalted);
                }
            }

            string strTrace = File.ReadAllText(Path.Combine(strData, "SamplePlugin_1", "log.txt"));
            // Instance 1 started at Init and again on request, and it stopped once on the Stop
            // request and once at the final halt.
            Assert.Equal(2, Regex.Matches(strTrace, "INFO: OnStart").Count);
            Assert.Equal(2, Regex.Matches(strTrace, "INFO: OnStop").Count);
            Assert.Contains("UserConnected: ", strTrace);
            Assert.Contains("INFO: OnStop", File.ReadAllText(Path.Combine(strData, "SamplePlugin_5", "log.txt")));
            // Instances 3 and 4 never started, so no data folder was made for them.
            Assert.False(Directory.Exists(Path.Combine(strData, "SamplePlugin_3")));
            Assert.False(Directory.Exists(Path.Combine(strData, "SamplePlugin_4")));

            // Plugin.LogWarning reaches the trace file and the server log.
            string strWarning = "Repository 'Missing' not found, the sample plug-in does not start";
            Assert.Contains("WARNING: " + strWarning, File.ReadAllText(Path.Combine(strData, "SamplePlugin_2", "log.txt")));
            string strLog = ServerLog;
            Assert.Contains("WARNING: " + strWarning, strLog);
            Assert.Contains("WARNING: OnStart failed for plugin SamplePlugin", strLog);
            Assert.Contains("The 'Enabled' element is not set in the config file '" + Path.Combine(strFolder, "pluginSample_3.xml"), strLog);
            Assert.Contains("'Enabled' should be 'true' or 'false' in '" + Path.Combine(strFolder, "pluginSample_4.xml"), strLog);
            // Only the broken file's path is checked, not the wording of its message.
            Assert.Contains(Path.Combine(strFolder, "pluginBroken.dll"), strLog);
        }
    }
}
