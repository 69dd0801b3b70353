/*
 * Plain data holder for a repository deletion notice, which names the repository only by string.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class ReposDeletedEvent
	{
		public Connection Connection;

		public string Repos;
		public DateTime DateAndTime;

		public ReposDeletedEvent()
		{
		}
	}
}
