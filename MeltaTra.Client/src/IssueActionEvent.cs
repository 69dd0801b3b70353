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
				Repository oRepos = Connection.Repositories[RepositoryName];
				return oRepos;
			}
		}


		public Issue Issue
		{
			get
			{
				// Needs the repository to be found. A null Repository throws
				// NullReferenceException here.
				Issue oIssue = Repository.Issues[IssueRef];

				return oIssue;
			}
		}


		public IssueType IssueType
		{
			get
			{
				// Issue types come from the repository's connection, so this also needs the
				// repository to be found.
				IssueType oIssueType = Repository.Connection.IssueTypes.ByName(IssueTypeName);

				return oIssueType;
			}
		}


		public IssueAction IssueAction
		{
			get
			{
				IssueType oIssueType = IssueType;
				// A missing issue type gives null without an action lookup.
				if (oIssueType != null)
				{
					IssueAction oIssueAction = oIssueType.Actions.ByName(IssueActionName);

					return oIssueAction;
				}

				return null;
			}
		}


		public UserOrGroup User
		{
			get
			{
				UserOrGroup oUser = Connection.Users.ByName(UserName);

				return oUser;
			}
		}
	}
}
