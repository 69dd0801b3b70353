/*
 * Data for a stream deletion notice. Only the repository is resolved; the stream name stays a
 * plain string.
 */
using System;

using MeltaTra.Client;

namespace MeltaTra.Client
{
  	public class StreamDeletedEvent
	{
		public Connection Connection;

		internal string RepositoryName;
		public string StreamName;
		public DateTime DateAndTime;

		public StreamDeletedEvent()
		{
		}


		public Repository Repository
		{
			get
			{
				return Connection.Repositories[RepositoryName];
			}
		}
	}
}
