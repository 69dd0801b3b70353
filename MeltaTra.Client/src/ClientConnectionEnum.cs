/*
 * Forward-only enumerator over the client connections of one Connection. It fetches each record
 * with SDK first and next calls on the connection handle and wraps it in a ClientConnection. It
 * holds no handle of its own, so there is nothing to dispose.
 */
using System.Collections;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class ClientConnectionEnum : IEnumerator
	{
		private Connection m_oConnection;
		private ClientConnection m_oCurrent;


		public ClientConnectionEnum (Connection oConnect)
		{
			m_oConnection = oConnect;
			m_oCurrent = null;
		}


		//=========================================================================
		// IEnumerator interface
		public object Current
		{
			get
			{
				if (m_oCurrent == null)
				{
					MoveNext();
				}
				return m_oCurrent;
			}
		}


		public bool MoveNext()
		{
			SDK.TClientConnection tLocalClientConnection = new SDK.TClientConnection();

			SDK.TPCMReturnCode tResult;
			// A null current item means start from the first record. Reset clears it to restart.
			if (m_oCurrent == null)
			{
				tResult = SDK.PCM_GetFirstClientConnection(m_oConnection.Handle, ref tLocalClientConnection);
			}
			else
			{
				tResult = SDK.PCM_GetNextClientConnection(m_oConnection.Handle, ref tLocalClientConnection);
			}

  			m_oConnection.HandleExceptions();

			if (tResult == SDK.TPCMReturnCode.pcmSuccess)
			{
				m_oCurrent = new ClientConnection (tLocalClientConnection.strName.ToString(), tLocalClientConnection.strClient.ToString(), tLocalClientConnection.strIPAddress.ToString(), tLocalClientConnection.tDiscTime, tLocalClientConnection.nConnCount);
				return true;
			}

			return false;
		}


		public void Reset()
		{
			m_oCurrent = null;
		}
	}
}
