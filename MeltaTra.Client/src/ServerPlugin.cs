using System;

namespace MeltaTra.Client
{
    /// <summary>
    /// The server's side of the event-handler plug-ins: registration, requests, statuses and the
    /// server log. Only the server process that loads the plug-in manager can use it.
    /// </summary>
    public static class ServerPlugin
    {
        /// <summary>Registers a plug-in instance with the server and returns its id.</summary>
        public static SDK.TPCMReturnCode AddPlugin(string strAssembly, string strClass, string strInstance, ref uint nPluginID)
        {
            return SDK.PCMSERVER_AddPlugin(strAssembly, strClass, strInstance, out nPluginID);
        }

        /// <summary>Reads the request the server holds for the plug-in.</summary>
        public static SDK.TPCMReturnCode GetPluginRequest(uint nPluginID, ref SDK.TPCMPluginRequest tRequest)
        {
            return SDK.PCMSERVER_GetPluginRequest(nPluginID, out tRequest);
        }

        /// <summary>Sets the request the server holds for the plug-in.</summary>
        public static SDK.TPCMReturnCode SetPluginRequest(uint nPluginID, SDK.TPCMPluginRequest tRequest)
        {
            return SDK.PCMSERVER_SetPluginRequest(nPluginID, tRequest);
        }

        /// <summary>Reports the plug-in's status to the server.</summary>
        public static SDK.TPCMReturnCode SetPluginStatus(uint nPluginID, SDK.TPCMPluginStatus tStatus)
        {
            return SDK.PCMSERVER_SetPluginStatus(nPluginID, tStatus);
        }

        /// <summary>Writes a warning to the server log.</summary>
        public static void LogWarning(string strMessage)
        {
            SDK.PCMSERVER_LogWarning(strMessage);
        }

        /// <summary>Writes an error to the server log.</summary>
        public static void LogError(string strMessage)
        {
            SDK.PCMSERVER_LogError(strMessage);
        }

        /// <summary>The port the server listens on.</summary>
        public static UInt16 GetPortNo()
        {
            return SDK.PCMSERVER_GetPortNo();
        }

        /// <summary>The password the server accepts from its plug-ins.</summary>
        public static UInt32 GetPluginPwd()
        {
            return SDK.PCMSERVER_GetPluginPwd();
        }
    }
}
