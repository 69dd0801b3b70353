/*
 * Plain data holder for a repository creation notice: connection, repository name and time.
 */
using System;

using MeltaTra.Client;

namespace MeltaTra.Client
{
  	public class ReposCreatedEvent
	{
		public Connection Connection;
		public string RepositoryName;
		public DateTime DateAndTime;

		public ReposCreatedEvent()
		{
		}
	}
}
