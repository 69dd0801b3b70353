using System;

namespace MeltaTra.Client
{
    /// <summary>
    /// Project item event object.
    /// This object defines a change to an item on a particular version of a project.
    /// </summary>
    public class ProjectItemEvent
    {
        /// <summary>
        /// The connection
        /// </summary>
        public Connection Connection;
        /// <summary>
        /// Only the repository name is kept; the repository object is looked up on the connection
        /// when Repository is read.
        /// </summary>
        internal string RepositoryName;
        /// <summary>
        /// The project identifier
        /// </summary>
        public uint ProjectID;
        /// <summary>
        /// The version identifier
        /// </summary>
        public uint VersionID;
        /// <summary>
        /// The project item identifier
        /// </summary>
        public uint ProjectItemID;
        /// <summary>
        /// The old identifier
        /// </summary>
        public uint OldID;
        /// <summary>
        /// The new identifier
        /// </summary>
        public uint NewID;
        /// <summary>
        /// The date and time
        /// </summary>
        public System.DateTime DateAndTime;
        internal ProjectItemEvent(Connection oConnection, SDK.TSysEvent tSysEvent)
        {
            Connection = oConnection;
            RepositoryName = tSysEvent.strRepos;
            ProjectID = tSysEvent.nProjectID;
            VersionID = tSysEvent.nVersionID;
            ProjectItemID = tSysEvent.nProjectItemID;
            NewID = tSysEvent.nNewID;
            OldID = tSysEvent.nOldID;
            // The timestamp fields map straight onto DateTime, with whole seconds and no time zone
            // given, so a 2024-03-05 14:07:09 stamp becomes that local-unspecified value. An
            // out-of-range field makes the DateTime constructor throw.
            DateAndTime = new DateTime(tSysEvent.oTimestamp.nYear, tSysEvent.oTimestamp.nMonth, tSysEvent.oTimestamp.nDay, tSysEvent.oTimestamp.nHour, tSysEvent.oTimestamp.nMinute, tSysEvent.oTimestamp.nSecond);
        }
        /// <summary>
        /// The repository.
        /// </summary>
        public Repository Repository
        {
            get
            {
                // The lookup uses the live connection, so it depends on the connection still
                // listing the repository.
                return Connection.Repositories[RepositoryName];
            }
        }
    }
}
