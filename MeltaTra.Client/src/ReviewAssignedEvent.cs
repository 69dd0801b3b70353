/*
 * Data for a review assignment notice. Repository and User are resolved from the stored names
 * through Connection every time they are read.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class ReviewAssignedEvent
	{
		public Connection Connection;

		internal string RepositoryName;
		public string PreChangeID;
		internal string UserName;
		public DateTime DateAndTime;

		public ReviewAssignedEvent()
		{
		}


		public Repository Repository
		{
			get
			{
				return Connection.Repositories[RepositoryName];
			}
		}


		public UserOrGroup User
		{
			get
			{
				return Connection.Users.ByName(UserName);
			}
		}

	}
}
