/*
 * Holds the names from an issue action notice and resolves them through Connection on each
 * property access, so every read repeats the lookups.
 */
using System;
using MeltaTra.Client;

namespace MeltaTra.Client
{
	public class IssueActionEvent
	{
		public Connection Connection;

		internal string RepositoryName;
		internal string IssueRef;
		internal string IssueTypeName;
		internal string IssueActionName;
		internal string UserName;
		public DateTime DateAndTime;

		public IssueActionEvent()
		{
		}


		public Repository Repository
		{
			get
			{
				return Connection.Repositories[RepositoryName];
			}
		}


		public Issue Issue
		{
			get
			{
				return Repository.Issues[IssueRef];
			}
		}


		public IssueType IssueType
		{
			get
			{
				return Repository.Connection.IssueTypes.ByName(IssueTypeName);
			}
		}


		/// <summary>
		/// Returns null when the issue type name does not resolve, instead of reading its actions.
		/// </summary>
		public IssueAction IssueAction
		{
			get
			{
				IssueType oIssueType = IssueType;
				if (oIssueType != null)
				{
					return oIssueType.Actions.ByName(IssueActionName);
				}

				return null;
			}
		}


		public UserOrGroup User
		{
			get
			{
				return Connection.Users.ByName(UserName);
			}
		}
	}
}
