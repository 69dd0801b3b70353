/*
 * Loads event-handler plugin assemblies from a folder, keeps the classes that both carry the
 * description attribute and implement the plugin interface, and runs one object per numbered XML
 * config file on its own thread. Each thread registers its instance with the host through
 * ServerPlugin and then loops. On each pass it reloads the config when the file's write time moves
 * forward, polls the host for start, stop and halt requests, and calls OnStart or OnStop to match.
 * The abstract Plugin base gives plugins logging helpers: warnings and errors go to the host log,
 * and every message can also be appended to a per-instance trace file. Loaded assemblies are kept
 * in a static list shared by every PluginManager.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;
using MeltaTra.Client;
using static MeltaTra.Client.SDK;

namespace MeltaTra.Server
{
	/// <summary>
	/// Per-instance settings passed to the runner thread as a boxed value. Because it is a struct,
	/// the thread works on its own copy, and ReadConfig updates that copy through ref.
	/// </summary>
	struct TPluginConfig
	{        
		/// <summary>
		/// Created once by Activator in Init. The same object is reused across every stop and
		/// restart of the instance.
		/// </summary>
		public IEventHandlerPlugin oPlugin;        
		public Type oType;
		public string strConfigPath;
		/// <summary>
		/// Instance number from 1 to 99, taken from the config file name suffix. It is also sent
		/// when registering with the host and used in the data folder name.
		/// </summary>
		public int nInstance;
		/// <summary>
		/// Set by ReadConfig. It stays false unless the config holds a value that parses as true.
		/// </summary>
		public bool bEnableLog;
		/// <summary>
		/// Set by ReadConfig. While false, start requests from the host are ignored.
		/// </summary>
		public bool bEnabled;
	}
	
	/// <summary>
	/// Interface for eventhandler plugins
	/// </summary>
	public interface IEventHandlerPlugin
    {
        /// <summary>
        /// Receives the root element of the instance's XML config and a connection that has already
        /// connected. A false return and a thrown exception are handled the same way: the host
        /// status becomes error and a stop request is set.
        /// </summary>
        bool OnStart(XElement config, Connection conn);	// Returns true for success
        /// <summary>
        /// Called on the runner thread for stop and halt requests, and before a restart caused by a
        /// config change.
        /// </summary>
        void OnStop();
        /// <summary>
        /// Called by the runner only when EnableLog is true, with log.txt inside the data
        /// directory, just before OnStart.
        /// </summary>
        void SetTraceFile(string strTraceFilePath);
        /// <summary>
        /// Set by the runner before OnStart to a per-instance folder under the connection's plugin
        /// path.
        /// </summary>
        string DataDirectory { get; set; }
    }	
    
    /// <summary>
    /// EventHandlerDescription attribute.
    /// Supply a readable description of the plugin that is displayed in the service console
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EventHandlerDescription : System.Attribute
    {        
        /// <summary>
        /// Init only checks that this attribute is present; the description text is not read in
        /// this file.
        /// </summary>
        string m_strDescription;
        public EventHandlerDescription(string description)
        {
            m_strDescription = description;
        }
        public string Description
        {
            get { return m_strDescription; }
            set { m_strDescription = value; }
        }
    }
    
    /// <summary>
    /// Child plugins must inherit from the following class
    /// </summary>
    public abstract class Plugin : IEventHandlerPlugin, IDisposable
    {  
        /// <summary>
        /// The plugins should put their data into the DataDirectory
        /// </summary>
        public string DataDirectory { get; set;}
        
		/// <summary>
		/// Dispose storage
		/// </summary>
		private bool m_bDisposed;
		
		// Used to trace to locate file
        StreamWriter m_oTraceFile;
        
    	#region Constructors
    	
        /// <summary>
        /// Destructor
        /// </summary>
        ~Plugin()
        {
            // Passes false so the finalizer does not touch the trace writer, which is managed and
            // may already have been finalized.
            Dispose(false);
        }
        
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Dispose method - needed for unmanaged resources in the future
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Once the writer is released, running the finalizer would add nothing.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method of the class
        /// </summary>
        /// <param name="bDisposing">Is it really disposing</param>
        protected virtual void Dispose(bool bDisposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!m_bDisposed)
            {
                if (bDisposing && m_oTraceFile != null)
                {
                    m_oTraceFile.Dispose();
                }
                // Indicate that the instance has been disposed.
                m_bDisposed = true;
            }
        }

        #endregion

        #region Common code for all plugins

        /// <summary>
        /// Info messages go only to the trace file, so they are dropped when tracing is off.
        /// </summary>
        public void LogInfo(string message)
        {
            Trace("INFO: " + message);
        }

        public void LogWarning(string message)
        {
            // Warnings and errors reach the host log even when no trace file is set.
            ServerPlugin.LogWarning(message);
            Trace("WARNING: " + message);
        }

        public void LogError(string message)
        {
            ServerPlugin.LogError(message);
            Trace("ERROR: " + message);
        }
        /// <summary>
        /// Trace a message to the tracefile if enabled
        /// </summary>
        /// <param name="strMessage">The message to write</param>
        public void Trace(string strMessage)
        {
            // Without a trace file, Trace does nothing.
            if (m_oTraceFile != null)
            {
                // Each line is written as "timestamp : message". Flushing after every line keeps
                // the file current even if the process ends before Dispose runs.
                m_oTraceFile.WriteLine("{0} : {1}", System.DateTime.Now, strMessage);
                m_oTraceFile.Flush();                
            }
        }
        
        /// <summary>
        /// Set the path for the tracefile. If null is supplied, tracing is disabled
        /// </summary>
        /// <param name="strTraceFilePath">Path to trace file, or "" or null</param>
        public void SetTraceFile(string strTraceFilePath)
        {
            // The previous writer is closed first so that switching paths, or passing null,
            // releases the old file.
            if (m_oTraceFile != null)
			{
				m_oTraceFile.Dispose();
				m_oTraceFile = null;
			}
            if (!string.IsNullOrEmpty(strTraceFilePath))
            {
                // Opened in append mode, so a restart adds to the existing log instead of
                // overwriting it.
                m_oTraceFile = new StreamWriter(strTraceFilePath, true);
            }
        }
        
        #endregion Common code
        
        #region Abstract functions
        public abstract bool OnStart(XElement config, Connection conn);
        public abstract void OnStop();
        #endregion        
    }

    /// <summary>
    /// Plugin manager - loads plugins and runs them in seperate threads
    /// </summary>     
    [ComVisible(true)]
    public class PluginManager
    {
        /// <summary>
        /// Initialise the plugin manager
        /// </summary>
        /// <param name="strPath">Path to load plugins from</param>
        /// <returns>Successfully location all plugins</returns>
        public bool Init(string strPath)
        {
            DirectoryInfo oFolder = new DirectoryInfo(strPath);
                          
            // Only files directly in strPath whose names match plugin*.dll are loaded; subfolders
            // are not searched.
            FileInfo[] oPluginFiles = oFolder.GetFiles("plugin*.dll");
            if (oPluginFiles != null)
            {
                foreach (FileInfo file in oPluginFiles)
                {
                    try
                    {
                        // The list is static, so assemblies from earlier Init calls are scanned
                        // again along with the new ones.
                        s_listAssemblies.Add(Assembly.LoadFile(file.FullName));
                    }
                    catch (Exception e)
                    {
                        // An assembly that fails to load is logged and skipped; the others still
                        // load.
                        ServerPlugin.LogWarning(string.Format("Exception when loading assembly {0} : {1}", file.FullName, e.Message));
                    }
                }
            }

            // Create a list of types that implement the IEventHandlerPlugin interface
            List<Type> types = new List<Type>();            
            foreach (Assembly assembly in s_listAssemblies)
            {
            	try
            	{
            		// If GetTypes throws ReflectionTypeLoadException, AddRange never runs, so none
            		// of that assembly's types are considered.
            		types.AddRange(assembly.GetTypes());
            	}
            	catch (ReflectionTypeLoadException e)
            	{
            		ServerPlugin.LogWarning(string.Format("Exception when loading types from assembly {0} : {1}", assembly.Location, e.Message));
            	}
            }
            
            // A type is kept only if it has the attribute, counting inherited ones because the
            // flag is true, and lists IEventHandlerPlugin among all its interfaces. A class
            // deriving from Plugin and marked with the attribute passes; Plugin itself has no
            // attribute and does not.
            List<Type> list = types.FindAll(
            delegate(Type t)
            {
            	List<Type> intf = new List<Type>(t.GetInterfaces());
				object [] tAttrs = t.GetCustomAttributes(typeof(EventHandlerDescription), true);
				return ((tAttrs != null) && (tAttrs.Length>0) && intf.Contains(typeof(IEventHandlerPlugin)));
            }
            );
            
            foreach (Type type in list)
            {
                // Every number from 1 to 99 is tried, so gaps are allowed. For example, files
                // ending _1 and _3 give two instances, numbered 1 and 3.
                for (int nInstance = 1; nInstance < 100; nInstance++) // Arbitrary max number of plugins
                {
	                // The name comes from the assembly, not the type. For example, strPath "C:/p",
	                // assembly pluginFoo and instance 2 give "C:/p/pluginFoo_2.xml". Two matching
	                // types in one assembly therefore each get an instance per file.
	                string strConfigPath = string.Format("{0}/{1}_{2}.xml", strPath, type.Assembly.GetName().Name, nInstance);
	                if (System.IO.File.Exists(strConfigPath))
	                {
	                	try
	                    {
		                	TPluginConfig tConfig = new TPluginConfig();
		                    
		                    tConfig.oPlugin = Activator.CreateInstance(type) as IEventHandlerPlugin;
		                    tConfig.oType = type;
		                    tConfig.strConfigPath = strConfigPath;
		                    tConfig.nInstance = nInstance;

		                    // The thread is a foreground thread, the default, so it keeps the
		                    // process alive until its loop ends.
		                    Thread oThread = new Thread(PluginThreadRunner);
		                    oThread.Start(tConfig);
						}
	                	catch (Exception e)
	                	{
	                		// A failure creating or starting one instance is logged, and the
	                		// search continues with the next number.
	                		ServerPlugin.LogWarning(string.Format("Exception when creating plugin {0} from config {1}: {2}", type.Name, strConfigPath, e.Message));
	                	}
	                }
                }
            }            
            // Returns true in every case, even when no assembly or config was found.
            return true;
        }
        private void PluginThreadRunner(object param)
        {
            TPluginConfig tConfig = (TPluginConfig)param; 
            
            try
            {
                // The first write time is read here, so the first pass of the loop does not reload
                // the file.
                XDocument oDoc = XDocument.Load(tConfig.strConfigPath);
                DateTime oLastWriteTime = File.GetLastWriteTime(tConfig.strConfigPath);
                ReadConfig(oDoc, ref tConfig);

                Connection conn = null;
                uint nPlugin = 0;
                // Registers the instance under its assembly name, type name and instance number.
                // The handle returned in nPlugin is used for every later status and request call.
                TPCMReturnCode result = ServerPlugin.AddPlugin(tConfig.oType.Assembly.GetName().Name, tConfig.oType.Name, tConfig.nInstance.ToString(), ref nPlugin);
                if (result == TPCMReturnCode.pcmSuccess)
                {
                    // The instance starts stopped; OnStart runs only after the host sends a start
                    // request.
                    bool bRunning = false; 
                    bool bLoop = true;
                    while (bLoop)
                    {
                    	#region Check config file changes
                        DateTime oCurrentWrite = File.GetLastWriteTime(tConfig.strConfigPath);
                        // Only a write time strictly later than the last one seen causes a reload.
                        if (oCurrentWrite.CompareTo(oLastWriteTime) > 0)
                        {
                            // Re-read the configuration file. One that cannot be read, as while it
                            // is being written, is logged and the instance keeps its configuration
                            // until the next write.
                            oLastWriteTime = oCurrentWrite;
                            try
                            {
                                oDoc = XDocument.Load(tConfig.strConfigPath);
                            }
                            catch (Exception e)
                            {
                                ServerPlugin.LogWarning(string.Format("Exception when reading config {0} for plugin {1}: {2}", tConfig.strConfigPath, tConfig.oType.Name, e.Message));
                                continue;
                            }
                            ReadConfig(oDoc, ref tConfig);
                            // After stopping, the next pass takes the stopped branch. There the
                            // plugin starts again with the new settings when GetPluginRequest
                            // returns a start request.
                            if (bRunning)
                            {
                                // Stop (and restart below)
                                tConfig.oPlugin.OnStop();
                                bRunning = false;
                                ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusStopped);
                            }
                        }
                        #endregion
                        
                        // Reset on every pass so that a request from an earlier pass is never
                        // acted on twice.
                        TPCMPluginRequest tRequest = default(TPCMPluginRequest);
                        #region Check plugin request
                        if (bRunning)
                        {
                            try
                            {
                                // While running there is no fixed sleep. The pauses in this branch
                                // are WaitForSysEvent and the 5 second sleep after an exception.
                                result = ServerPlugin.GetPluginRequest(nPlugin, ref tRequest);
                                if (result == TPCMReturnCode.pcmSuccess)
                                {
                                    // Any request other than stop or halt, such as another start,
                                    // leaves the plugin running.
                                    switch (tRequest)
                                    {
                                        case (TPCMPluginRequest.pluginRequestStop):
                                            tConfig.oPlugin.OnStop();
                                            bRunning = false;
                                            ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusStopped);
                                            break;
                                        // Halt stops the plugin like stop does, then ends the loop
                                        // so the thread finishes.
                                        case (TPCMPluginRequest.pluginRequestHalt):
                                            tConfig.oPlugin.OnStop();
                                            bRunning = false;
                                            ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusStopped);
                                            bLoop = false;
                                            break;
                                    }

                                    // conn is always assigned before bRunning becomes true, so
                                    // this check passes whenever the plugin is still running.
                                    if (bRunning && (conn != null))
                                    {
                                        conn.WaitForSysEvent();
                                    }
                                }                                                        
                            }
                            catch (Exception e)
                            {                            	
                                ServerPlugin.LogWarning(string.Format("Exception when running plugin {0}: {1}: Stack: {2}", tConfig.oType.Name, e.Message, e.StackTrace));                            	
                                // The pause stops a plugin that keeps throwing from flooding the
                                // host log.
                                Thread.Sleep(5000);
                            }
                        }
                        else // If not bRunning (Disabled)
                        {
                            try
                            {
                                // The sleep comes before the poll, so acting on a start request
                                // takes at least 5 seconds.
                                Thread.Sleep(5000);  // Only check every 5 seconds
                                result = ServerPlugin.GetPluginRequest(nPlugin, ref tRequest);
                                if (result == TPCMReturnCode.pcmSuccess)
                                {
                                    switch (tRequest)
                                    {
                                        case (TPCMPluginRequest.pluginRequestStart):
                                            // When Enabled is false the start request is dropped
                                            // and the status is not changed; ReadConfig has
                                            // already logged why.
                                            if (tConfig.bEnabled)
                                            {
                                                string strPwd = ServerPlugin.GetPluginPwd().ToString();
                                                // The user name is built from the host handle. For
                                                // example, nPlugin 7 gives "plugin_7".
                                                conn = new Connection("localhost", (int)ServerPlugin.GetPortNo(), TPCMAuthType.pcmauthPassword, string.Format("plugin_{0}", nPlugin), strPwd);
                                                if (conn.Connect())
                                                {
                                                    try
                                                    {
                                                        // The folder is named after the type and instance
                                                        // number, for example MyPlugin_2, while the config
                                                        // file is named after the assembly.
                                                        DirectoryInfo oDataFolder = new DirectoryInfo(Path.Combine(conn.PluginPath, string.Format("{0}_{1}", tConfig.oType.Name, tConfig.nInstance)));
                                                        if (!oDataFolder.Exists)
                                                        {
                                                            oDataFolder.Create();
                                                        }
                                                        tConfig.oPlugin.DataDirectory = oDataFolder.ToString();	// Data directory for this plugin
                                                        if (tConfig.bEnableLog)
                                                        {
                                                            tConfig.oPlugin.SetTraceFile(Path.Combine(oDataFolder.ToString(), "log.txt"));
                                                        }
                                                        // Uses the root of the most recently loaded
                                                        // document, so a reload before this start is picked
                                                        // up.
                                                        if (tConfig.oPlugin.OnStart(oDoc.Root, conn))
                                                        {
                                                            ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusRunning);
                                                            bRunning = true;
                                                        }
                                                        else
                                                        {
                                                            ServerPlugin.LogWarning(string.Format("OnStart failed for plugin {0}", tConfig.oType.Name));
                                                            ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusError);
                                                            ServerPlugin.SetPluginRequest(nPlugin, TPCMPluginRequest.pluginRequestStop);
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        ServerPlugin.LogWarning(string.Format("OnStart threw an exception for plugin {0}: {1}", tConfig.oType.Name, e.Message));
                                                        ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusError);
                                                        ServerPlugin.SetPluginRequest(nPlugin, TPCMPluginRequest.pluginRequestStop);
                                                    }
                                                }
                                                else
                                                {
                                                    // A failed connection is only logged. The status is
                                                    // not changed and no stop request is set.
                                                    ServerPlugin.LogWarning(string.Format("Failed to connect for plugin {0}", tConfig.oType.Name));
                                                }
                                            }
                                            break;
                                        case (TPCMPluginRequest.pluginRequestHalt):
                                            // Halt while stopped ends the loop without calling
                                            // OnStop, because the plugin is not running.
                                            bLoop = false;                      
                                            break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                            	// The exception is logged and the loop goes on to its next pass.
                            	ServerPlugin.LogWarning(string.Format("Exception in Plugin {0}: {1}", tConfig.oType.Name, e.Message));
                            }
                       	}
                       	#endregion
                    }
                }
                // The instance ends here, so its trace file is closed.
                IDisposable oDisposable = tConfig.oPlugin as IDisposable;
                if (oDisposable != null)
                {
                    oDisposable.Dispose();
                }
                // Also reached when AddPlugin did not return pcmSuccess; nPlugin is then still 0.
                ServerPlugin.SetPluginStatus(nPlugin, TPCMPluginStatus.pluginStatusHalted);
            }
            catch (Exception e)
            {
            	// An exception from the first load, from ReadConfig or from AddPlugin lands here.
            	// That skips Dispose and the halted status and ends the thread.
            	ServerPlugin.LogWarning(string.Format("Exception in Plugin {0}: {1}", tConfig.oType.Name, e.Message));
            }
        }

        /// <summary>
        /// Both flags start as false. A missing element or a value that does not parse is logged,
        /// and the flag stays false because TryParse outputs false on failure. Parsing ignores
        /// case, so "True" is accepted but "yes" or "1" is not.
        /// </summary>
        private void ReadConfig(XDocument oDoc, ref TPluginConfig tConfig)
        {
            tConfig.bEnabled = false;
            // Only direct children of the root element are read, and the root element's name is
            // not checked.
            XElement oEnabled = oDoc.Root.Element("Enabled");
            if (oEnabled != null)
            {
                if (!bool.TryParse(oEnabled.Value, out tConfig.bEnabled))
                {
                    ServerPlugin.LogWarning(string.Format("Plugin {0} will not be enabled. 'Enabled' should be 'true' or 'false' in '{1}'.", tConfig.oType.Name, tConfig.strConfigPath));
                }
            }
            else
            {
                ServerPlugin.LogWarning(string.Format("Plugin {0} will not be enabled. The 'Enabled' element is not set in the config file '{1}'.", tConfig.oType.Name, tConfig.strConfigPath));
            }

            tConfig.bEnableLog = false;
            XElement oEnableLog = oDoc.Root.Element("EnableLog");
            if (oEnableLog != null)
            {
                if (!bool.TryParse(oEnableLog.Value, out tConfig.bEnableLog))
                {
                    ServerPlugin.LogWarning(string.Format("Plugin {0} log will not be enabled. 'EnableLog' should be 'true' or 'false' in '{1}'", tConfig.oType.Name, tConfig.strConfigPath));
                }
            }
            else
            {
                ServerPlugin.LogWarning(string.Format("Plugin {0} log will not be enabled. The 'EnableLog' element is not set in the config file '{1}'", tConfig.oType.Name, tConfig.strConfigPath));
            }
        }
                                 
        /// <summary>
        /// Static, so one list is shared by every PluginManager and grows with each Init call.
        /// </summary>
        static List<Assembly> s_listAssemblies = new List<Assembly>();                
    }
}
