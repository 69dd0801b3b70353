/*
 * Plain data holder pairing a connection with the id of a created event.
 */
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class EventCreatedEvent
	{
		public Connection Connection;

		public uint EventID;


		public EventCreatedEvent()
		{
		}
	}
}
