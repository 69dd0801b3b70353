using System;
using System.Collections;
using System.Collections.Generic;

namespace MeltaTra.Client
{
	/// <summary>
	/// Enumerates the possible states of an issue (Open, Closed, Deferred, etc).
	/// </summary>
	public class IssueStateEnum : IEnumerator
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oConnect">
		/// The Connection being used
		/// </param>
		/// <param name="nIssueTypeId">
		/// The id of the issue type whose possible states must be iterated.
		/// </param>
		public IssueStateEnum(Connection oConnect, uint nIssueTypeId)
		{
			m_oConnection = oConnect;
			m_nIssueType = nIssueTypeId;
			m_oCurrent = null;
			m_nPos = IntPtr.Zero;
		}

		/// <summary>
		/// Return the current (first) issue state. If MoveNext has
		/// not been called, MoveNext is also called.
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
		/// Move to the next possible issue state.
		/// </summary>
		/// <returns>
		/// True if there is another state, False otherwise
		/// </returns>
		/// <remarks>
		/// Part of the IEnumerator interface.
		/// </remarks>
		public bool MoveNext()
		{
			SDK.TIssueState issueState = new SDK.TIssueState();
			SDK.TPCMReturnCode rv;
			// A null m_oCurrent means the first fetch, or the first after Reset, and that call
			// seeds m_nPos.
			if (m_oCurrent == null)
			{
				rv = SDK.PCM_GetFirstIssueState(m_oConnection.Handle,
					m_nIssueType, ref m_nPos, ref issueState);
			}
			else
			{
				rv = SDK.PCM_GetNextIssueState(m_oConnection.Handle,
					m_nIssueType, ref m_nPos, ref issueState);
			}
			m_oConnection.HandleExceptions();

			// pcmSuccessButArrayTooSmall is treated as success, and the state is built from
			// whatever the SDK put in the field and action arrays.
			if (rv == SDK.TPCMReturnCode.pcmSuccess ||
				rv == SDK.TPCMReturnCode.pcmSuccessButArrayTooSmall)
			{
				m_oCurrent = new IssueState(issueState.nId, issueState.nType,
					issueState.strName, issueState.strLabel,
					issueState.tImage, issueState.bActive,
					issueState.bChangeAccept,
					issueState.nActivationActionId,
					issueState.anModifiableFields,
					issueState.anValidActions, m_oConnection);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Return the state whose id is nStateId. This may be invalid.
		/// </summary>
		/// <param name="nStateId">
		/// The id of the state to return
		/// </param>
		/// IssueState.ModifiableFields will be populated for ALL
		/// fields, and the IssueState.ValidActions will be set to 0
		/// length sized array (ie; no actions allowed) so this can
		/// simply be treated as another normal state.
		/// <returns>
		/// The IssueState with the specified id, or a dummy state.
		/// </returns>
		public IssueState GetById(uint nStateId)
		{
			SDK.TIssueState issueState = new SDK.TIssueState();
			SDK.TPCMReturnCode rv;

			rv = SDK.PCM_GetIssueStateById(m_oConnection.Handle,
				ref issueState, nStateId);
			m_oConnection.HandleExceptions();

			IssueState oState;
			if (rv == SDK.TPCMReturnCode.pcmSuccess ||
				rv == SDK.TPCMReturnCode.pcmSuccessButArrayTooSmall)
			{
				oState = new IssueState(issueState.nId, issueState.nType,
					issueState.strName, issueState.strLabel,
					issueState.tImage, issueState.bActive,
					issueState.bChangeAccept,
					issueState.nActivationActionId,
					issueState.anModifiableFields,
					issueState.anValidActions, m_oConnection);
			}
			else
			{
				// Return a dummy state with all the fields considered
				// valid
				List<IssueField> aModifiableFields = new List<IssueField>();

				// This makes one SDK walk over all fields of the issue type, so building the
				// placeholder costs a call per field.
				IssueFields oFields = new IssueFields(m_oConnection, m_nIssueType);
				foreach (IssueField oField in oFields)
				{
					aModifiableFields.Add(oField);
				}
				// The placeholder state has id 0, the name "Unknown" and no valid actions. Its
				// empty modifiable array gives no fields, and the list is then replaced below with
				// every field of the issue type.
				oState = new IssueState(0, 0, "Unknown", String.Empty,
					SDK.TPCMIssueImage.pcmIssueimgActive1,
					false, false, 0, new uint[0], new uint[0], m_oConnection);
				oState.ModifiableFields = aModifiableFields;
			}
			return oState;
		}

		/// <summary>
		/// Start the enumeration again.
		/// </summary>
		/// <remarks>
		/// Part of the IEnumerator interface.
		/// </remarks>
		public void Reset()
		{
			// Only the current item is cleared. The next MoveNext starts again with the
			// first-state call.
			m_oCurrent = null;
		}


		// Private Fields
		private Connection m_oConnection;
		private IssueState m_oCurrent;
		private IntPtr m_nPos;
		private uint m_nIssueType;
	}
}
