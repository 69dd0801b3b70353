/*
 * Carries the names and id from a submitted-change notice and resolves them on demand, through
 * Connection, into repository, stream and changeset. Each step returns null as soon as the
 * repository or stream is not found.
 */
using System;

using MeltaTra.Client;

namespace MeltaTra.Client
{
 	public class ChangeSubmittedEvent
	{
    public Connection Connection;
    public string RepositoryName;
		public string StreamName;
		public string ChangeID;
		public DateTime DateAndTime;

		public ChangeSubmittedEvent()
		{
		}


		public Repository Repository
		{
			get
			{
				return Connection.Repositories[RepositoryName];
			}
		}


		public Stream Stream
		{
			get
			{
        Repository oRepos = Repository;
				if (oRepos != null)
				{
					return oRepos.Streams[StreamName];
				}
				return null;
			}
		}


		public Changeset Changeset
		{
			get
			{
				Stream oStream = Stream;
				if (oStream != null)
				{
					return oStream.SubmittedChangeset(ChangeID);
				}
				return null;
			}
		}
	}
}
