using System;

namespace MeltaTra.Client
{
	/// <summary>
	/// Represents an issue that has been submitted to a Repository.
	/// </summary>
	public class Issue : IDisposable
	{
		/// <summary>
		/// The SDK provided unique id of the issue.
		/// </summary>
		public uint Id
		{
			get
			{
				return m_nId;
			}
		}

		/// <summary>
		/// The Connection to the server this issue is saved on.
		/// </summary>
		public Connection Connection
		{
			get
			{
				return m_oRepository.Connection;
			}
		}

		/// <summary>
		/// The Repository to which this Issue belongs.
		/// </summary>
		public Repository Repository
		{
			get
			{
				return m_oRepository;
			}
		}

		/// <summary>
		/// A human readable description of the issue.
		/// </summary>
		/// <seealso cref="Type.Reference"/>
		public string Ref
		{
			get { return m_strRef; }
		}

		/// <summary>
		/// The type of issue (Bug, Defect, Enhancement, etc).
		/// </summary>
		public IssueType Type
		{
			get
			{
				// Type and State are looked up through the SDK on every read. Nothing is cached.
				IssueTypeEnum oEnum = new IssueTypeEnum(m_oRepository.Connection);
				return oEnum.GetById(m_nTypeId);
			}
		}

		/// <summary>
		/// The fields of this issues type (Description, Reported By, Reported on, etc)
		/// </summary>
		public IssueFields Fields
		{
			get
			{
				return new IssueFields(m_oRepository.Connection, m_nTypeId);
			}
		}

		/// <summary>
		/// A specified field of this issue, do you want to be able to modify this field's value?
		/// </summary>
		public IssueField FieldByName(string strName, bool bPopulateForIssue)
		{
			IssueField oField = Fields.ByName(strName);
			// The field is bound to this issue only when bPopulateForIssue is true. Otherwise its
			// Value stays null.
			if (bPopulateForIssue == true)
			{
				oField.PopulateForIssue(this);
			}

			return oField;
		}

		/// <summary>
		/// The state of this issue (Open, Closed, Deferred, etc)
		/// </summary>
		public IssueState State
		{
			get
			{
				IssueStateEnum oEnum = new IssueStateEnum(m_oRepository.Connection, m_nTypeId);
				return oEnum.GetById(m_nStateId);
			}
		}
	   
		/// <summary>
		/// The review change id for this issue. If specified it changes the behavior of the issue update process so that instead of
		/// issue update simulating a commit, it simulates a sumbit a changeset for review process. Note that for this to work you must have a pre-existing review.
		/// Default value is 0.
		/// </summary>
		public uint ReviewChangeId
		{
			get
			{
				return m_nReviewChangeId;
			}
		}

		/// <summary>
		/// The values assigned to this issue.
		/// </summary>
		public IssueValues Values
		{
			get
			{
				if (m_bDisposed == true)
				{
					throw new ObjectDisposedException(ToString());
				}
				return new IssueValues(this);
			}
		}

		/// <summary>
		/// The most important field (usually Description).
		/// </summary>
		public IssueField DisplayField
		{
			get
			{
				if (m_bDisposed == true)
				{
					throw new ObjectDisposedException(ToString());
				}
				IssueField field = Type.DisplayField;
				// The returned field is bound to this issue, so its Value and IssueValue read this
				// issue's values.
				field.PopulateForIssue(this);
				return field;
			}
		}

		/// <summary>
		/// The owner of this issue.
		/// </summary>
		public UserOrGroup Owner
		{
			get
			{
				return new UserOrGroup(m_nUserId, m_oRepository.Connection);
			}
		}

		/// <summary>
		/// The id of the owner of this issue.
		/// </summary>
		public uint OwnerId
		{
			get
			{
				return m_nUserId;
			}
		}

		/// <summary>
		/// Adds a value change to the next update. Use SubmitIssueValues to commit to the database
		/// </summary>
		/// <param name="oIssueValue">A IssueValue to add to the issue that will be submitted. </param>
		/// <returns>True on success</returns>
		public bool AddIssueValueForUpdate(IssueValue oIssueValue)
		{
			// The first value added opens a native values handle. Later values go into the same
			// handle until UpdateIssueValues or AbortUpdate releases it.
			if (m_bStartedUpdate == false)
			{
				ValuesForSave = StartValueSave();
			}

			SDK.TIssueValue value = new SDK.TIssueValue();
			value.nFieldValueId = oIssueValue.Id;
			value.strFieldValue = oIssueValue.Value;

			SDK.TPCMReturnCode rv;
			rv = SDK.PCM_AddIssueValueForUpdate(ValuesForSave, ref value);
			m_oRepository.Connection.HandleExceptions();

			if (rv == SDK.TPCMReturnCode.pcmSuccess)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Update the IssueValues to the database for this issue
		/// </summary>
		/// <returns>True on success.</returns>
		public bool UpdateIssueValues()
		{
			lock (m_oRepository.Connection)
			{
				// If no value has been added, there is nothing to submit, so this returns false
				// without any SDK call.
				if (m_bStartedUpdate == false)
				{
					return false;
				}

				SDK.TPCMReturnCode rv = SDK.TPCMReturnCode.pcmFailure;
				// An Id of 0 marks an issue made by Issues.Add that is not yet on the server.
				// Creating it writes the new id into m_nId, so any later update takes the update
				// path.
				if (Id > 0)
				{
					rv = SDK.PCM_UpdateIssueValues(m_oRepository.Connection.Handle, m_oRepository.Id, m_nId, ValuesForSave);
					m_oRepository.Connection.HandleExceptions();
				}
				else
				{
					rv = SDK.PCM_CreateNewIssue(m_oRepository.Connection.Handle, m_oRepository.Id, m_nTypeId,
						ValuesForSave, m_nUserId, m_strCreationDescription, m_nCreationTime, ref m_nId);
					m_oRepository.Connection.HandleExceptions();
				}

				// The values handle is released whether the call succeeded or failed, so after a
				// failure the values have to be added again.
				DestroyIssueValueHandle();
				m_oRepository.Connection.HandleExceptions();
				m_bStartedUpdate = false;
				if (rv == SDK.TPCMReturnCode.pcmSuccess)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Abort the update process.
		/// </summary>
		/// <remarks>
		/// Used to abort the changes made by AddIssueValueForUpdate.
		/// </remarks>
		public void AbortUpdate()
		{
			// If no update was started, this does nothing, so it can be called at any time.
			if (m_bStartedUpdate == true)
			{
				DestroyIssueValueHandle();
				m_bStartedUpdate = false;
			}
		}

		~Issue()
		{
			Dispose(false);
		}

		/// <summary>Dispose the Issue</summary>
		/// <remarks>Part of the IDisposable interface</remarks>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>Dispose the Issue</summary>
		/// <remarks>Part of the IDisposable interface</remarks>
		protected virtual void Dispose(bool bDisposing)
		{
			if (!m_bDisposed)
			{
				if (bDisposing)
				{
					// Child objects here
				}

				// This also runs from the finalizer, so a pending values handle is released even
				// if Dispose is never called.
				if (ValuesForSave != IntPtr.Zero)
				{
					DestroyIssueValueHandle();
				}

				m_bStartedUpdate = false;
				// This must be set last, because ValuesForSave and DestroyIssueValueHandle throw
				// ObjectDisposedException once it is true.
				m_bDisposed = true;
			}
		}


		// Internals

		/// <summary>
		/// The constructor for Issue
		/// </summary>
		/// <param name="nId">The id of the Issue</param>
		/// <param name="strRef"></param>
		/// <param name="nTypeId">The id of the issue type</param>
		/// <param name="nStateId">The id of the issue's current state</param>
		/// <param name="nUserId">The owner id of this issue</param>
		/// <param name="nReviewChangeId">The review change id (0 if none)</param>
		/// <param name="oRepository">The Repository to which we will submit.</param>
		/// <remarks>
		/// For internal use only
		/// </remarks>
		public Issue(uint nId, string strRef, uint nTypeId, uint nStateId, uint nUserId, uint nReviewChangeId, Repository oRepository)
		{
			m_nId = nId;
			m_strRef = strRef;
			m_nTypeId = nTypeId;
			m_nStateId = nStateId;
			m_nUserId = nUserId;
			m_nReviewChangeId = nReviewChangeId;
			m_oRepository = oRepository;
			m_bStartedUpdate = false;
			m_bDisposed = false;
		}

		private IntPtr StartValueSave()
		{
			// The flag is set before the handle is requested, so the next AddIssueValueForUpdate
			// reuses this handle instead of opening another.
			m_bStartedUpdate = true;
			IntPtr tValuesHandle = SDK.PCM_StartIssueSave();
			m_oRepository.Connection.HandleExceptions();
			return tValuesHandle;
		}

		private void DestroyIssueValueHandle()
		{
			SDK.PCM_DestroyIssueValuesHandle(ValuesForSave);
			// The handle is zeroed after it is destroyed, so Dispose will not destroy it a second
			// time.
			ValuesForSave = IntPtr.Zero;
		}

		/// <summary>
		/// The handle of the values collected for the next update.
		/// </summary>
		public IntPtr ValuesForSave
		{
			get
			{
				if (m_bDisposed == true)
				{
					throw new ObjectDisposedException(ToString());
				}
				return m_tValuesForSave;
			}
			set
			{
				if (m_bDisposed == true)
				{
					throw new ObjectDisposedException(ToString());
				}
				m_tValuesForSave = value;
			}
		}

		/// <summary>
		/// Sets the description and time used when this issue is created.
		/// </summary>
		protected internal void SetCreationParams(string strActionDescription, uint nActionTime)
		{
			// These values are read only on the create path of UpdateIssueValues, when Id is 0.
			m_strCreationDescription = strActionDescription;
			m_nCreationTime = nActionTime;
		}

		/// <summary>
		/// Perform an issue's action.
		/// </summary>
		/// <param name="oAction">
		/// The action to perform.
		/// </param>
		/// <param name="oNewOwner">
		/// The new owner of the issue. If the action specifies multiple
		/// possible new owners, this must be one of them. If
		/// the action specifies no user may own the issue during or
		/// after performing the action, this parameter should be null
		/// and will be ignored. If this is null and the action specifies
		/// a single new owner, that user will be used.
		/// </param>
		/// <param name="strActionDescription">
		/// The been made to the issue.
		/// </param>
		/// <remarks>
		/// For actions that don't affect the issue values, such as 'close issue', etc.
		/// This method creates a new issue values handle simply for you to pass to
		/// the sdk function required to do the perform.
		/// <para>
		/// As with taking an issue a few steps through the life-cycle (for example,
		/// you wanted to quickly see what your results would be with one workflow
		/// before trying another one), this capability is only provided for
		/// completeness.
		/// </para>
		/// </remarks>
		public bool PerformAction(IssueAction oAction,
			UserOrGroup oNewOwner, string strActionDescription,
			uint nActionTime)
		{
			lock (m_oRepository.Connection)
			{
				if (oNewOwner == null)
				{
					// If no owner is given, the first valid end user of the action is used. If the
					// action lists none, no owner (id 0) is sent.
					if (oAction.ValidEndUsers.Count > 0)
					{
						oNewOwner = oAction.ValidEndUsers[0];
					}
					//else the action requires that no user own the issue
				}
				SDK.TPCMReturnCode rv = SDK.PCM_PerformIssueAction(
					m_oRepository.Connection.Handle,
					m_oRepository.Id, m_nId, oAction.Id,
					oNewOwner == null ? 0 : oNewOwner.Id, strActionDescription, nActionTime);
				m_oRepository.Connection.HandleExceptions();

				return (rv == SDK.TPCMReturnCode.pcmSuccess);
			}
		}

		/// <summary>
		/// Get this issue's changeset
		/// </summary>
		/// <returns>
		/// null if this issue has not had a changeset committed against it
		/// </returns>
		public SubmittedChangeset Changeset()
		{
			SDK.TChangeset tChangeset = new SDK.TChangeset();
			SDK.TPCMReturnCode ret = SDK.PCM_GetIssueChangeset(
				m_oRepository.Connection.Handle, m_oRepository.Id,
				m_nId, ref tChangeset);
			// This returns null both when the SDK reports no changeset and when the changeset's
			// stream id is not found among the repository's streams.
			if (ret == SDK.TPCMReturnCode.pcmSuccess)
			{
				Stream oStream = m_oRepository.Streams.ById(tChangeset.nStreamId);
				if (oStream != null)
				{
					return new SubmittedChangeset(tChangeset, oStream);
				}
			}
			return null;
		}

		/// <summary>
		/// Issue's Issue Type
		/// </summary>
		public UInt32 TypeId { get { return m_nTypeId; } }

		/// <summary>
		/// Issue's State
		/// </summary>
		public UInt32 StateId { get { return m_nStateId; } }

		// Private members
		private uint m_nId;
		private string m_strRef;
		private uint m_nTypeId;
		private uint m_nStateId;
		private uint m_nUserId;
		private uint m_nReviewChangeId;
		private Repository m_oRepository;

		private IntPtr m_tValuesForSave;
		private bool m_bStartedUpdate;

		private bool m_bDisposed;

		private string m_strCreationDescription;
		private uint m_nCreationTime;
	}
}
