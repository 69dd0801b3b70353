using System;
using System.Collections.Generic;

namespace MeltaTra.Client
{
	/// <summary>
	/// Describes and Issue State.
	/// A possible state of an issue.
	/// It is independent of any issue using that issue state.
	/// </summary>
	public class IssueState
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="nId">
		/// The unique id of this State.
		/// </param>
		/// <param name="nType">
		/// The id of the Issue Type that owns this state.
		/// </param>
		/// <param name="strName">
		/// The name of this state.
		/// </param>
		/// <param name="strLabel">
		/// The label of this state.
		/// </param>
		/// <param name="tImage">
		/// The image to display (with the label) for this state.
		/// </param>
		/// <param name="bActive">
		/// True if issues in this state are active. False for inactive.
		/// </param>
		/// <param name="bChangeAccept">
		/// True if this state accepts changelists. False for no.
		/// </param>
		/// <param name="nActivationActionId">
		/// The action to perform to get an issue into this State
		/// </param>
		/// <param name="anModifiableFields">
		/// The identifiers of the fields that can be modified while an issue is in this state.
		/// Use empty string of '0' in first element of the array to specify an empty list – no fields can be modified.
		/// </param>
		/// <param name="anValidActions">
		/// The identifiers of actions that can be performed while an issue is in this state.
		/// Use empty string of '0' in first element of the array to specify an empty list – no actions can be taken.
		/// </param>
		/// <param name="oConnection">
		/// The Connection being used
		/// </param>
		/// <remarks>
		/// This constructor is internal because only the IssueStateEnum
		/// class should call it.
		/// </remarks>
		internal IssueState(uint nId,
			uint nType, string strName, string strLabel,
			SDK.TPCMIssueImage tImage, bool bActive, bool bChangeAccept,
			uint nActivationActionId, uint[] anModifiableFields,
			uint[] anValidActions, Connection oConnection)
		{
			m_nId = nId;
			m_nType = nType;
			m_strName = strName;
			m_strLabel = strLabel;
			m_tImage = tImage;
			m_bActive = bActive;
			m_bChangeAccept = bChangeAccept;
			m_nActivationActionId = nActivationActionId;
			// The array is stored by reference, not copied, so later changes the caller makes to
			// it show up in ValidActions.
			m_anValidActions = anValidActions;
			m_oConnection = oConnection;

			m_aoModifiableFields = new List<IssueField>();

			IssueFieldEnum oEnum = new IssueFieldEnum(m_oConnection, m_nType);
			// The array is read up to its length or its first 0, whichever comes first. For
			// example, {5, 7, 0, 9} gives fields 5 and 7, and {0} or an empty array gives none.
			for (int n = 0; n < anModifiableFields.Length &&
				anModifiableFields[n] != 0; n++)
			{
				// Fields are resolved once, at construction. An id that does not resolve becomes
				// GetById's "Unknown" placeholder rather than being dropped.
				m_aoModifiableFields.Add(oEnum.GetById(anModifiableFields[n]));
			}
		}


		/// <summary>
		/// Get the ID for this state.
		/// </summary>
		public uint Id
		{
			get { return m_nId; }
		}

		/// <summary>
		/// The id of the issue type that owns this state.
		/// </summary>
		public uint Type
		{
			get { return m_nType; }
		}

		/// <summary>
		/// The name of this state.
		/// </summary>
		public string Name
		{
			get { return m_strName; }
		}

		/// <summary>
		/// The label of this state.
		/// </summary>
		public string Label
		{
			get { return m_strLabel; }
		}

		/// <summary>
		/// The image to display (with the label) for this state.
		/// </summary>
		public SDK.TPCMIssueImage Image
		{
			get { return m_tImage; }
		}

		/// <summary>
		/// The path to this image
		/// </summary>
		public string ImagePath
		{
			get
			{
				// The path is relative and always starts with "Images/".
				string strImagePath = "Images/";

				switch (m_tImage)
				{
					// Each image number maps to IssueInactiveN.gif whatever its kind (active,
					// inactive, cleared or rejected). Rejected4 and any value not listed fall back
					// to IssueInactive4.gif.
					case SDK.TPCMIssueImage.pcmIssueimgInactive1:
					case SDK.TPCMIssueImage.pcmIssueimgActive1:
					case SDK.TPCMIssueImage.pcmIssueimgCleared1:
					case SDK.TPCMIssueImage.pcmIssueimgRejected1:
						strImagePath += "IssueInactive1.gif";
						break;
					case SDK.TPCMIssueImage.pcmIssueimgInactive2:
					case SDK.TPCMIssueImage.pcmIssueimgActive2:
					case SDK.TPCMIssueImage.pcmIssueimgCleared2:
					case SDK.TPCMIssueImage.pcmIssueimgRejected2:
						strImagePath += "IssueInactive2.gif";
						break;
					case SDK.TPCMIssueImage.pcmIssueimgInactive3:
					case SDK.TPCMIssueImage.pcmIssueimgActive3:
					case SDK.TPCMIssueImage.pcmIssueimgCleared3:
					case SDK.TPCMIssueImage.pcmIssueimgRejected3:
						strImagePath += "IssueInactive3.gif";
						break;
					case SDK.TPCMIssueImage.pcmIssueimgRejected4:
					default:
						strImagePath += "IssueInactive4.gif";
						break;
				}
				return strImagePath;
			}
		}

		/// <summary>
		/// True if issues in this state are active. False for inactive.
		/// </summary>
		public bool Active
		{
			get { return m_bActive; }
		}

		/// <summary>
		/// True if this state accepts changelists. False for no.
		/// </summary>
		public bool ChangeAccept
		{
			get { return m_bChangeAccept; }
		}

		/// <summary>
		/// The action to perform to get an issue into this State
		/// </summary>
		public IssueAction ActivationAction
		{
			get
			{
				// A new action enumerator is made and the action looked up on every read. Nothing
				// is cached.
				IssueActionEnum oEnum =
					new IssueActionEnum(m_oConnection, m_nType);
				return oEnum.GetById(m_nActivationActionId);
			}
		}

		/// <summary>
		/// The identifiers of the fields that can be modified while an
		/// issue is in this state.
		/// </summary>
		public List<IssueField> ModifiableFields
		{
			get { return m_aoModifiableFields; }
			// The setter lets a caller replace the list, as GetById does for the placeholder
			// state. The getter returns the live list, so changing it changes this state.
			set { m_aoModifiableFields = value; }
		}

		/// <summary>
		/// The actions that can be performed while an issue is in this state.
		/// </summary>
		public List<IssueAction> ValidActions
		{
			get
			{
				List<IssueAction> aoIssueActions = new List<IssueAction>();
				IssueActionEnum actionEnum = new IssueActionEnum(m_oConnection, m_nType);
				// This follows the same stop-at-first-0 rule as the modifiable fields, but it runs
				// on every read and looks each action up through the SDK again.
				for (int n = 0; n < m_anValidActions.Length; n++)
				{
					if (m_anValidActions[n] == 0)
					{
						break;
					}
					aoIssueActions.Add(actionEnum.GetById(m_anValidActions[n]));
				}
				 return aoIssueActions;
			}
		}


		// Private members
		private uint m_nId;
		private uint m_nType;
		private string m_strName;
		private string m_strLabel;
		private SDK.TPCMIssueImage m_tImage;
		private bool m_bActive;
		private bool m_bChangeAccept;
		private uint m_nActivationActionId;
		private List<IssueField> m_aoModifiableFields;
		private uint[] m_anValidActions;
		private Connection m_oConnection;
	}
}
