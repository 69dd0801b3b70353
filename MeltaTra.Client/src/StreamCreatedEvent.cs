/*
 * Resolves the repository and stream named in a stream creation notice. If either lookup first
 * comes back empty, it refreshes and retries once.
 */
using System;

using MeltaTra.Client;

namespace MeltaTra.Client
{
 	public class StreamCreatedEvent
	{
		public Connection Connection;

		internal string RepositoryName;
		internal string StreamName;
		public DateTime DateAndTime;

		public StreamCreatedEvent()
		{
		}


		public Repository Repository
		{
			get
			{
				Repository oRepos = Connection.Repositories[RepositoryName];

				// A missing repository triggers a refresh, then a disconnect and reconnect, before
				// one retry. The result may still be null.
				if (oRepos == null)
				{
					// refresh repository list
					Connection.RefreshConnection();

					// Workaround for synch issues only
					Connection.Disconnect();
					Connection.Connect();

					// retry
					oRepos = Connection.Repositories[RepositoryName];
				}

				return oRepos;
			}
		}


		public Stream Stream
		{
			get
			{
				Repository oRepos = Repository;
				if (oRepos != null)
				{
					Stream oStream = oRepos.Streams[StreamName];

					// Only the repository's streams are refreshed before the single retry.
					if (oStream == null)
					{
						// refresh the streams in the repos
						oRepos.RefreshStreams();

						// retry
						oStream = oRepos.Streams[StreamName];
					}

					return oStream;
				}

				return null;
			}
		}
	}
}
