/*
 * Data for a failed review notice. Repository and User are found by name through Connection each
 * time they are read, not kept.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class ReviewFailedEvent
	{
		public Connection Connection;

		internal string RepositoryName;
		public string PreChangeID;
		internal string UserName;
		public DateTime DateAndTime;

		public ReviewFailedEvent()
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
