namespace MeltaTra.Client
{
    /// <summary>
    /// Merge event object.
    /// This object defines a merge from one stream to another on the same repository
    /// </summary>
    public class MergeEvent
    {
        /// <summary>
        /// The connection
        /// </summary>
        public Connection Connection;

        internal string RepositoryName;
        internal string StreamName;
        /// <summary>
        /// This holds the name of the source stream, while StreamName names the target; both are
        /// resolved in the same repository.
        /// </summary>
        internal string MergeStreamName;
        internal string ChangeID;
        // the date and time of the event
        /// <summary>
        /// The date and time
        /// </summary>
        public System.DateTime DateAndTime;
        /// <summary>
        /// The repository.
        /// </summary>
        public Repository Repository
        {
            get
            {
                // The repository is fetched from the connection on each read, so nothing is cached
                // on the event.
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
                    return null;
                }

                return repository.Streams[StreamName];
            }
        }
        /// <summary>
        /// Gets the merge stream.
        /// This is the source of the merge, i.e. the stream that was merged from
        /// </summary>
        public Stream MergeStream
        {
            get
            {
                Repository repository = Repository;
                if (repository == null)
                {
                    // Both streams come from the same repository, so a missing repository leaves
                    // the source stream null as well.
                    return null;
                }

                return repository.Streams[MergeStreamName];
            }
        }
        // gets the changeset object merged
        /// <summary>
        /// The changeset.
        /// </summary>
        public Changeset Changeset
        {
            get
            {
                // The changeset is searched on the target stream, not the source stream.
                Stream stream = Stream;
                if (stream == null)
                {
                    return null;
                }

                // Unlike the custom action event, an empty change identifier is not screened out
                // here and is passed to the lookup as it stands.
                return stream.SubmittedChangesets.ByName(ChangeID);
            }
        }
    }
}
