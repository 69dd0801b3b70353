using System;
using System.Collections;

namespace MeltaTra.Client
{
	/// <summary>
	/// Enumerates a collection of Issues.
	/// </summary>
	public class IssueEnum : IEnumerator, IDisposable
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public IssueEnum()
		{
			m_oRepository = null;
			m_oCurrent = null;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oRepository">
		/// The Repository to enumerate.
		/// </param>
		/// <param name="tIssueQueryHandle">
		/// The handle of the IssueQuery.
		/// </param>
		public IssueEnum(Repository oRepository, IntPtr tIssueQueryHandle)
		{
			m_oRepository = oRepository;
			m_oCurrent = null;
			m_tIssueQueryHandle = tIssueQueryHandle;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oRepository">
		/// The Repository to enumerate.
		/// </param>
		public IssueEnum(Repository oRepository)
		{
			m_oRepository = oRepository;
			m_oCurrent = null;
		}

		~IssueEnum()
		{
			Dispose(false);
		}

		/// <summary>Dispose the Issue List</summary>
		/// <remarks>Part of the IDisposable interface</remarks>
		protected virtual void Dispose(bool bDisposing)
		{
			// With no repository there is no connection to lock, so the object only marks itself
			// disposed.
			if (m_oRepository == null)
			{
				m_bDisposed = true;
				return;
			}
			// This takes the same connection lock as MoveNext, so the handle is never destroyed in
			// the middle of a fetch on that connection.
			lock (m_oRepository.Connection)
			{
				if (!m_bDisposed)
				{
					// The current Issue is disposed only on the Dispose() path, because during
					// finalization it may already have been finalized.
					if (bDisposing && m_oCurrent != null)
					{
						//Child objects here
						m_oCurrent.Dispose();
					}

					if (m_tIssueQueryHandle != IntPtr.Zero)
					{
						// This destroys the query handle the enumerator was given and then zeroes
						// it, so a second Dispose leaves it alone.
						SDK.PCM_DestroyIssueQueryHandle(m_tIssueQueryHandle);
						m_tIssueQueryHandle = IntPtr.Zero;
					}
					m_bDisposed = true;
				}
			}
		}

		/// <summary>
		/// Disposes the Issue List
		/// </summary>
		/// <remarks>
		/// Part of the IDisposable interface.
		/// </remarks>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Return the current (first) Issue. If MoveNext has not been called, MoveNext is also called.
		/// </summary>
		/// <remarks>
		/// Part of the IEnumerator interface.
		/// </remarks>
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

		/// <summary>
		/// Move to the next Issue
		/// </summary>
		/// <returns>
		/// True if there is another Issue, False otherwise
		/// </returns>
		/// <remarks>
		/// Part of the IEnumerator interface.</remarks>
		public bool MoveNext()
		{
			if (m_oRepository == null)
			{
				return false;
			}

			lock (m_oRepository.Connection)
			{
				SDK.TIssue tIssue = new SDK.TIssue();
				SDK.TPCMReturnCode rv;
				// A null m_oCurrent means this is the first fetch, or the first after Reset, which
				// restarts the same query from its first issue.
				if (m_oCurrent == null)
				{
					rv = SDK.PCM_GetFirstIssue(m_oRepository.Connection.Handle, m_tIssueQueryHandle, ref tIssue);
				}
				else
				{
					rv = SDK.PCM_GetNextIssue(m_oRepository.Connection.Handle, m_tIssueQueryHandle, ref tIssue);
				}

				m_oRepository.Connection.HandleExceptions();

				if (rv == SDK.TPCMReturnCode.pcmSuccess)
				{
					// Each step builds a new Issue. The one it replaces is not disposed here.
					m_oCurrent = new Issue(tIssue.nId, tIssue.strRef, tIssue.nTypeId, tIssue.nStateId, tIssue.nUserId, tIssue.nReviewChangeId, m_oRepository);
					return true;
				}

				return false;
			}
		}

		/// <summary>Reset the iterator</summary>
		/// <remarks>Part of the IEnumerator interface</remarks>
		public void Reset()
		{
			// Cancel the current
			m_oCurrent = null;
		}

		// Private Fields
		private Repository m_oRepository;
		private Issue m_oCurrent;
		private IntPtr m_tIssueQueryHandle;

		private bool m_bDisposed = false;
	}
}
