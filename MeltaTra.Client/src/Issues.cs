using System;
using System.Collections;

namespace MeltaTra.Client
{
	/// <summary>
	///  Represents a collection of Issues in the repository.
	/// </summary>
	public class Issues : IDisposable, IEnumerable, ICollection
	{
		/// <summary>
		/// Constructor for an empty collection.
		/// </summary>
		public Issues()
		{
			m_tIssueQueryHandle = IntPtr.Zero;
			m_oRepository = null;
			m_bDisposed = false;
		}

		/// <summary>
		/// Constructor for subview.
		/// </summary>
		/// <param name="oRepository">The Repository to iterate.</param>
		/// <param name="nIssueView">The Issue View to iterate.</param>
		public Issues(Repository oRepository, uint nIssueView)
		{
			m_tIssueQueryHandle = IntPtr.Zero;
			m_oRepository = oRepository;
			m_nViewId = nIssueView;
			m_bDisposed = false;
		}

		/// <summary>
		/// Constructor for all issues.
		/// </summary>
		/// <param name="oRepository">The Repository to iterate.</param>
		public Issues(Repository oRepository)
		{
			m_tIssueQueryHandle = IntPtr.Zero;
			m_oRepository = oRepository;
			m_nViewId = 0;
			m_bDisposed = false;
		}

		// Abstract operation Functions
		/// <summary>
		/// Create a new Issue
		/// </summary>
		/// <param name="oType">The type of Issue to create. This determines what fields are available.</param>
		/// <param name="oRepository">The repository to create the issue in.</param>
		/// <param name="oUser">The user who is creating the Issue. If null the first Valid User will be used, if there are any. For no valid users, 'null' will return as well.</param>
		/// <param name="strActionDescription">A description of the issue you are creating.</param>
		/// <param name="nActionTime">The time of the issue.</param>
		/// <returns>A new Issue.</returns>
		public Issue Add(IssueType oType, Repository oRepository, UserOrGroup oUser, string strActionDescription, uint nActionTime)
		{
			// Check the action before issueing it.
			IssueAction oAction = oType.CreationAction;

			// Creation actions that need a description or a time are not handled here, and Add
			// returns null for them.
			if (oAction.NeedsDescription == true || oAction.RequiresTime == true)
				return null;

			if (oUser == null)
			{
				if (oAction.ValidEndUsers.Count == 0)
					return null;
				oUser = oAction.ValidEndUsers[0];
			}
			else
			{
				// Make sure this is a valid user/group right here.
				bool bFound = false;
				// The user is accepted in three cases: its id matches an entry exactly, an entry
				// is Everyone, or an entry is a normal group listed in the groups of a user who is
				// not itself a group. In any other case Add returns null.
				foreach (UserOrGroup oValidUserOrGroup in oAction.ValidEndUsers)
				{
					if (bFound == true)
						break;

					if (oUser.Id == oValidUserOrGroup.Id)
					{
						// Found
						bFound = true;
						break;
					}
					else if (oValidUserOrGroup.UserType == SDK.TPCMUserType.pcmuserEveryone)
					{
						// Everyone is valid
						bFound = true;
						break;
					}
					else if (oValidUserOrGroup.UserType == SDK.TPCMUserType.pcmuserReal &&
							 oValidUserOrGroup.IsGroup && !oUser.IsGroup)
					{
						// Is the user contained within the group?
						foreach (uint nGroupId in oUser.Groups)
						{
							if (oValidUserOrGroup.Id == nGroupId)
							{
								bFound = true;
								break;
							}
						}
					}
				}
				if (bFound == false)
				{
					return null;
				}
			}

			// Nothing is sent to the server here. The issue has id 0 and state 0 until values are
			// added and UpdateIssueValues creates it, using the creation description and time
			// stored below.
			Issue oIssue = new Issue(0, String.Empty, oType.Id, 0, oUser.Id, 0, oRepository);
			oIssue.SetCreationParams(strActionDescription, nActionTime);
			return oIssue;
		}

		/// <summary>
		/// Get an enumerator to All the Issues in this repository.
		/// </summary>
		/// <returns>An enumerator to all the Issues.</returns>
		public Issues All()
		{
			return new Issues(m_oRepository);
		}

		/// <summary>
		/// Get an issue based on its system provided unique Id.
		/// </summary>
		/// <param name="nIssueId">The id (may be arbitrary or any SDK interallocated id) of the issue.</param>
		/// <returns>An Issue on success, or null if this call was unsuccessful.</returns>
		public Issue ById(uint nIssueId)
		{
			if (m_oRepository == null)
				return null;
			// Every SDK call in this class locks the repository's connection, the same object that
			// IssueEnum and Issue lock.
			lock (m_oRepository.Connection)
			{
				SDK.TIssue tIssue = new SDK.TIssue();
				SDK.TPCMReturnCode rv = SDK.PCM_GetIssueById(m_oRepository.Connection.Handle, ref tIssue, m_oRepository.Id, nIssueId);
				m_oRepository.Connection.HandleExceptions();

				Issue oIssue = null;
				if (rv == SDK.TPCMReturnCode.pcmSuccess)
				{
					oIssue = new Issue(tIssue.nId, tIssue.strRef, tIssue.nTypeId, tIssue.nStateId, tIssue.nUserId, tIssue.nReviewChangeId, m_oRepository);
				}
				return oIssue;
			}
		}

		/// <summary>
		/// Get an issue based on its user provided description.
		/// </summary>
		/// <param name="strIssueRef">The ref (may be arbitrary or any SDK interallocated id) of the issue.</param>
		/// <returns>An Issue on success, or null if this call was unsuccessful.</returns>
		public Issue ByRef(string strIssueRef)
		{
			if (m_oRepository == null)
				return null;
			lock (m_oRepository.Connection)
			{
				SDK.TIssue tIssue = new SDK.TIssue();
				SDK.TPCMReturnCode rv = SDK.PCM_GetIssueByRef(m_oRepository.Connection.Handle, ref tIssue, m_oRepository.Id, strIssueRef);
				m_oRepository.Connection.HandleExceptions();

				Issue oIssue = null;
				if (rv == SDK.TPCMReturnCode.pcmSuccess)
				{
					oIssue = new Issue(tIssue.nId, tIssue.strRef, tIssue.nTypeId, tIssue.nStateId, tIssue.nUserId, tIssue.nReviewChangeId, m_oRepository);
				}
				return oIssue;
			}
		}

		/// <summary>
		/// Get a view of this repository. Use with a ForEach loop to return issues.
		/// </summary>
		/// <param name="strViewName">The view to get a list of issues for</param>
		/// <returns>The Issue enumerator (use with a ForEach loop</returns>
		public Issues ByView(string strViewName)
		{
			if (m_oRepository != null)
			{
				IssueViewEnum oEnum = new IssueViewEnum(m_oRepository, 0);
				IssueView oIssueView = oEnum.GetByName(strViewName);
				// An id of 0 is taken as "no such view", because a view id of 0 would mean all
				// issues in this collection. In that case the empty collection is returned.
				if (oIssueView.Id > 0)
				{
					return new Issues(m_oRepository, oIssueView.Id);
				}
			}

			return new Issues();
		}

		/// <summary>
		/// Default indexer. Allows users to use: Repository.Issues["Some Text inside the //Desc// string."].
		/// </summary>
		/// <param name="strIssueRef">The Text inside the Desc string.</param>
		/// <returns>A single Issue that matches the textual description.</returns>
		public Issue this[string strIssueRef]
		{
			get
			{
				return ByRef(strIssueRef);
			}
		}

		/// <summary>
		/// Use Repository.GetIssues[nIssueId].
		/// </summary>
		/// <param name="nIssueId">The id of the Issue.</param>
		/// <returns></returns>
		public Issue this[uint nIssueId]
		{
			get
			{
				return ById(nIssueId);
			}
		}

		/// <summary>
		/// Gets the number of issues in this collection.
		/// </summary>
		public int Count
		{
			get
			{
				if (m_oRepository == null)
					return 0;
				lock (m_oRepository.Connection)
				{
					uint nCount = 0;
					// This creates the query handle if it does not exist yet. The return code is
					// ignored, so 0 is returned unless the call writes a count.
					SDK.PCM_GetIssueCount(m_oRepository.Connection.Handle, IssueQueryHandle, ref nCount);
					m_oRepository.Connection.HandleExceptions();

					return (int)nCount;
				}
			}
		}

		/// <summary>
		/// Unimplemented
		/// </summary>
		public void CopyTo(Array array, int index)
		{
			// This method is part of the ICollection interface.
		}

		/// <summary>
		/// Are list objects guarenteed to be thread safe?
		/// </summary>
		public bool IsSynchronized
		{
			// This returns true on the basis that the members lock the connection.
			get { return true; }	// lock()ing the connection should guarantee the object is synchronized i think.
		}

		/// <summary>
		/// The collection itself.
		/// </summary>
		public object SyncRoot
		{
			get { return this; }
		}

		/// <summary>
		/// GetEnumerator
		/// </summary>
		/// <returns>IssuetEmums to handle enumerating through issues</returns>
		public IEnumerator GetEnumerator()
		{
			if (m_oRepository == null)
				return new IssueEnum();
			// The enumerator destroys the query handle it receives, so the collection hands its
			// handle over and makes a new one when it next needs one.
			IntPtr tHandle = IssueQueryHandle;
			m_tIssueQueryHandle = IntPtr.Zero;
			return new IssueEnum(m_oRepository, tHandle);
		}

		// Private members
		// We create this on demand only when a method that
		// requires it is called.
		private IntPtr IssueQueryHandle
		{
			get
			{
				lock (m_oRepository.Connection)
				{
					if (m_bDisposed == true)
					{
						// After Dispose, any member that needs the query handle throws instead of
						// creating a new one.
						throw new ObjectDisposedException(ToString());
					}
					// The query handle is created once per collection, on first use. A non-zero
					// view id queries that view, and 0 queries all issues in the repository.
					if (m_tIssueQueryHandle == IntPtr.Zero)
					{
						if (m_nViewId != 0)
						{
							m_tIssueQueryHandle = SDK.PCM_CreateIssueQueryHandle(m_oRepository.Connection.Handle, m_oRepository.Id, m_nViewId);
						}
						else
						{
							m_tIssueQueryHandle = SDK.PCM_CreateAllIssuesQueryHandle(m_oRepository.Connection.Handle, m_oRepository.Id);
						}
						m_oRepository.Connection.HandleExceptions();
					}
					return m_tIssueQueryHandle;
				}
			}
		}

		private IntPtr m_tIssueQueryHandle;
		private Repository m_oRepository;
		private uint m_nViewId;
		private bool m_bDisposed;

		~Issues()
		{
			Dispose(false);
		}

		/// <summary>Dispose the Issue List</summary>
		/// <remarks>Part of the IDisposable interface</remarks>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Perform the Dispose</summary>
		/// <remarks>Part of the IDisposable interface</remarks>
		protected virtual void Dispose(bool bDisposing)
		{
			// A collection built with no repository has no connection to lock, so it is only
			// marked disposed.
			if (m_oRepository == null)
			{
				m_bDisposed = true;
				return;
			}
			lock (m_oRepository.Connection)
			{
				if (!m_bDisposed)
				{
					if (m_tIssueQueryHandle != IntPtr.Zero)
					{
						SDK.PCM_DestroyIssueQueryHandle(m_tIssueQueryHandle);
						m_tIssueQueryHandle = IntPtr.Zero;
					}
					m_bDisposed = true;
				}
			}
		}
	}
}
