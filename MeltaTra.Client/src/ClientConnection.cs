/*
 * Snapshot of one client connection reported by the SDK. It converts the SDK disconnect time into
 * a DateTime and supplies display text for an empty client name and for a connection that is still
 * open.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class ClientConnection
	{
		// Hold on to all the properties returned from GetFirstClientConnection
		private string m_strName;
		private string m_strClient;
		private string m_strIPAddress;
		private DateTime m_oDiscTime;
		private int m_nConnCount;

		public ClientConnection (string strName, string strClient, string strIPAddress, SDK.TDateTime tDiscTime, int nConnCount)
		{
			m_strName = strName;
			m_strClient = strClient;
			m_strIPAddress = strIPAddress;
			// That exact day is treated as having no disconnect time and is stored as
			// default(DateTime), year 1, which DiscTimeString reports as "Connected".
			if ((tDiscTime.nDay == 1) && (tDiscTime.nMonth == 1) && (tDiscTime.nYear == 1970))
			{
				m_oDiscTime = new DateTime();
			}
			else
			{
				m_oDiscTime = new DateTime (tDiscTime.nYear, tDiscTime.nMonth, tDiscTime.nDay, tDiscTime.nHour, tDiscTime.nMinute, tDiscTime.nSecond);
			}
			m_nConnCount = nConnCount;
		}

		public string Name
		{
			get
			{
				return m_strName;
			}
		}

		public string Client
		{
			get
			{
				// An empty client name is shown as a fixed label.
				if (m_strClient.Length == 0)
				{
                    return "MeltaTra-Web";
				}
				return m_strClient;
			}
		}

		public string IPAddress
		{
			get
			{
				return m_strIPAddress;
			}
		}

		public DateTime DiscTime
		{
			get
			{
				return m_oDiscTime;
			}
		}

		public string DiscTimeString
		{
			get
			{
				if (m_oDiscTime.Year == 1)
				{
					return "Connected";
				}
				else
				{
					return m_oDiscTime.ToString();
				}
			}
		}

		public int ConnCount
		{
			get
			{
				return m_nConnCount;
			}
		}
	}
}
