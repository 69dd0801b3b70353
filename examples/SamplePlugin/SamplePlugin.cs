/*
 * On start, the plug-in checks an optional Repository setting and then attaches a tracing handler
 * to each kind of system event on the connection it is given. Every handler writes one line with
 * the event's name and a few of its fields. The custom-action handler also fills in the event's
 * answer as handled and successful. OnStop only logs.
 */
using System;
using System.Xml.Linq;
using MeltaTra.Client;
using MeltaTra.Server;

namespace MeltaTra.Examples
{
    /// <summary>
    /// Sample event-handler plug-in: writes a line to its trace file for every system event its
    /// connection receives. When its config names a Repository that the server does not hold, it
    /// warns and refuses to start.
    /// </summary>
    [EventHandlerDescription("Traces every system event it receives")]
    public class SamplePlugin : Plugin
    {
        /// <summary>Checks the config and registers a handler for each kind of event.</summary>
        public override bool OnStart(XElement oConfig, Connection oConnection)
        {
            // The explicit XElement-to-string conversion yields null when the element is missing.
            // Without a Repository setting the check is skipped and the plug-in starts.
            string strRepository = (string)oConfig.Element("Repository");
            if (strRepository != null && oConnection.Repositories[strRepository] == null)
            {
                LogWarning(string.Format("Repository '{0}' not found, the sample plug-in does not start", strRepository));
                // Returning false here happens before any handler is attached, so a refused start
                // leaves no subscriptions from this plug-in on the connection.
                return false;
            }

            // Each lambda captures this plug-in and calls Trace, so every event of that kind adds
            // one line to the trace file.
            oConnection.UserConnected += e => Trace(string.Format("UserConnected: {0} from {1}", e.ClientName, e.Address));
            oConnection.UserDisconnected += e => Trace(string.Format("UserDisconnected: {0} from {1}", e.ClientName, e.Address));
            oConnection.ReposCreated += e => Trace("ReposCreated: " + e.RepositoryName);
            oConnection.ReposDeleted += e => Trace("ReposDeleted: " + e.Repos);
            oConnection.StreamCreated += e => Trace("StreamCreated: " + e.Stream.Name);
            oConnection.StreamDeleted += e => Trace("StreamDeleted: " + e.StreamName);
            oConnection.ChangeSubmitted += e => Trace(string.Format("ChangeSubmitted: {0} in {1}/{2}: {3}",
                e.ChangeID, e.RepositoryName, e.StreamName, e.Changeset.Description));
            oConnection.ReviewAssigned += e => Trace("ReviewAssigned: " + e.PreChangeID);
            oConnection.ReviewAccepted += e => Trace("ReviewAccepted: " + e.PreChangeID);
            oConnection.ReviewRejected += e => Trace("ReviewRejected: " + e.PreChangeID);
            oConnection.ReviewFailed += e => Trace("ReviewFailed: " + e.PreChangeID);
            oConnection.IssueAction += e => Trace(string.Format("IssueAction: {0} on {1}", e.IssueAction.Name, e.Issue.Ref));
            oConnection.EventCreated += e => Trace("EventCreated: " + e.EventID);
            oConnection.CustomAction += OnCustomAction;
            oConnection.AutoMergeFailed += e => Trace("AutoMergeFailed: " + e.Repository.Name);
            oConnection.ProjectItemCreated += e => Trace("ProjectItemCreated: " + e.ProjectItemID);
            oConnection.ProjectItemAssigned += e => Trace("ProjectItemAssigned: " + e.ProjectItemID);
            oConnection.ProjectItemChangedState += e => Trace("ProjectItemChangedState: " + e.ProjectItemID);
            oConnection.ProjectItemMoved += e => Trace("ProjectItemMoved: " + e.ProjectItemID);
            oConnection.ProjectItemUpdated += e => Trace("ProjectItemUpdated: " + e.ProjectItemID);
            // This line is written only on the path that returns true, so it appears only for a
            // start that went through.
            LogInfo("OnStart, data in " + DataDirectory);
            return true;
        }

        /// <summary>Traces the stop; the manager gives the next start a new connection.</summary>
        public override void OnStop()
        {
            LogInfo("OnStop");
        }

        private void OnCustomAction(CustomActionEvent e)
        {
            Trace("CustomAction: " + e.Action);
            // These three fields form the answer to the custom action. The tests show such answers
            // logged by the server with their handled, success and message values.
            e.Handled = true;
            e.Success = true;
            e.Message = "Traced by the sample plug-in";
        }
    }
}
