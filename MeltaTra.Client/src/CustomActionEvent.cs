namespace MeltaTra.Client
{
    /// <summary>
    /// Custom action event object.
    /// This object defines a custom action which has occurred on a stream.
    /// </summary>
    public class CustomActionEvent
    {
        /// <summary>
        /// The connection
        /// </summary>
        public Connection Connection;
        /// <summary>
        /// Only the name is kept, so the repository is looked up on the connection on every read of
        /// Repository.
        /// </summary>
        internal string RepositoryName;
        internal string StreamName;
        internal string ChangeID;
        /// <summary>
        /// The action string.
        /// </summary>
        public string Action;
        /// <summary>
        /// The user is held by name and resolved through the connection's user list when User is
        /// read.
        /// </summary>
        internal string UserName;
        // the event date and time
        /// <summary>
        /// The date and time
        /// </summary>
        public System.DateTime DateAndTime;
        // whether the event has been handled
        /// <summary>
        /// The handled
        /// </summary>
        public bool Handled;
        // whether the event was successful
        /// <summary>
        /// The success
        /// </summary>
        public bool Success;
        // message that describes the result of processing the event
        /// <summary>
        /// The message
        /// </summary>
        public string Message;
        /// <summary>
        /// The custom action identifier
        /// </summary>
        public ushort CustomActionID;
        /// <summary>
        /// The repository.
        /// </summary>
        public Repository Repository
        {
            get
            {
                // Each read goes back to the live connection, so the result reflects the
                // connection's current repository list rather than the moment of the event.
                return Connection.Repositories[RepositoryName];
            }
        }
        /// <summary>
        /// The stream.
        /// </summary>
        public Stream Stream
        {
            get
            {
                Repository repository = Repository;
                if (repository == null)
                {
                    // Without a repository there is no stream list to search, so a null repository
                    // gives a null stream.
                    return null;
                }

                return repository.Streams[StreamName];
            }
        }
        /// <summary>
        /// The changeset.
        /// </summary>
        public Changeset Changeset
        {
            get
            {
                // A null or empty change identifier means no changeset is tied to this action, and
                // null is returned without touching the connection.
                if (!string.IsNullOrEmpty(ChangeID))
                {
                    Stream stream = Stream;
                    if (stream == null)
                    {
                        return null;
                    }

                    // The changeset is looked up among the stream's submitted changesets by its
                    // identifier.
                    return stream.SubmittedChangeset(ChangeID);
                }

                return null;
            }
        }
        /// <summary>
        /// The user.
        /// </summary>
        public UserOrGroup User
        {
            get
            {
                return Connection.Users.ByName(UserName);
            }
        }
    }
}
