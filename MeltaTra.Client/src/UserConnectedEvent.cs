/*
 * Data for a user connection notice. User resolves the stored user name through the connection's
 * users on each access.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class UserConnectedEvent
	{
		public Connection Connection;

		internal string UserName;
		public string ClientName;
		public string Address;
		public DateTime DateAndTime;

		public UserConnectedEvent()
		{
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
