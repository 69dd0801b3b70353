/*
 * Collection view over a connection's client connections. Count asks the SDK for the number
 * directly, and each GetEnumerator call returns a new ClientConnectionEnum.
 */
using System;
using System.Collections;
using MeltaTra.Client;


namespace MeltaTra.Client
{
	public class ClientConnections : IEnumerable, ICollection
	{
		private Connection m_oConnection;

		public ClientConnections (Connection oConnect)
		{
			m_oConnection = oConnect;
		}


		//=========================================================================
		// ICollection Implementation
		public int Count
		{
			get
			{
				uint nCount = 0;
				SDK.PCM_GetClientConnectionCount(m_oConnection.Handle, ref nCount);
          		m_oConnection.HandleExceptions();
				return (int)nCount;
			}
		}

		public void CopyTo(Array array, int index)
		{
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public Object SyncRoot
		{
			get
			{
				return this;
			}
		}
		//=========================================================================
		// IEnumerable Interface

		public IEnumerator GetEnumerator()
		{
			// Each enumerator keeps its own position and begins with the first record.
			return new ClientConnectionEnum (m_oConnection);
		}
	}
}
