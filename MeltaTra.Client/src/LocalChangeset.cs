/*
 * Workspace changeset of local changes that can be submitted, either normally or as an import that
 * carries a user and a date.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class LocalChangeset : Changeset
	{
		//
		// Constructors
		//
		internal LocalChangeset(SDK.TChangeset tChange, Workspace oWorkspace)
			: base(tChange, null, oWorkspace, SDK.TPCMWSChangesType.pcmWSLocalChanges)
		{
		}


		//
		// Public Methods
		//
		public bool Submit(string strDescription)
		{
			// Submits by the changeset's id string on the workspace handle. Returns true only when
			// the SDK returns pcmSuccess.
			SDK.TPCMReturnCode tResult = SDK.PCM_SubmitChanges(Workspace.Handle, IdString, strDescription);
			Connection.HandleExceptions();

			return tResult == SDK.TPCMReturnCode.pcmSuccess;
		}


		public bool SubmitAsImport(string strDescription, string strUser, DateTime tDateTime)
		{
			// The DateTime is converted into the SDK date structure before the call.
			SDK.TDateTime tCheckinDateTime = new SDK.TDateTime(tDateTime);
			SDK.TPCMReturnCode tResult = SDK.PCM_SubmitImportChanges(Workspace.Handle, IdString, strDescription, strUser, tCheckinDateTime);
			Connection.HandleExceptions();

			return tResult == SDK.TPCMReturnCode.pcmSuccess;
		}



		//
		// Properties
		//
		public bool IsDefault
		{
			get
			{
				return m_tChange.bIsDefault;
			}
		}
	}
}
