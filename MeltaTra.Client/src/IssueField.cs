using System;
using System.Collections.Generic;

namespace MeltaTra.Client
{
	/// <summary>
	/// Describes and Issue Field.
	/// This is a field of an issue type (Bug, Defect, Enhancement, etc).
	/// It is independent of any issue using that issue type.
	/// </summary>
	public class IssueField
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="nId">
		/// The system provided unique id of the action
		/// </param>
		/// <param name="nType">
		/// The id of the issue type that owns this field.
		/// </param>
		/// <param name="strName">
		/// The name of the field.
		/// </param>
		/// <param name="strLabel">
		/// The label of the field (for display).
		/// </param>
		/// <param name="strDefault">
		/// The default value of the field.
		/// </param>
		/// <param name="tValueType">
		/// The type of data that this field can hold.
		/// </param>
		/// <param name="bMultiLine">
		/// True if this is to be displayed as a multiple line editor. False for single line. (If this is not null and 0 characters long and is not mandatory, the field will look as if it isn't there on a Bug action form).
		/// </param>
		/// <param name="nMaxChars">
		/// If the type is pcmIssuevalueString, this is the maximum number of characters this field can hold.
		/// </param>
		/// <param name="nMinValue">
		/// If the type is pcmIssuevalueInteger, this is the minimum value.
		/// </param>
		/// <param name="nMaxValue">
		/// If the type is pcmIssuevalueInteger, this is the maximum value.
		/// </param>
		/// <param name="strValues">
		/// If the type is pcmIssuevalueEnum, this string is a ';' separated lists of valid values. These combined with the Enum name make up the valid values for this field.
		/// </param>
		/// <param name="oConnection">
		/// The Connection object being used.
		/// </param>
		/// <remarks>
		/// This constructor is internal because only the
		/// IssueFieldEnum class should call it. It will pass back
		/// a completed IssueField object.
		/// </remarks>
		internal IssueField(uint nId,
			uint nType, string strName, string strLabel, string strDefault,
			SDK.TPCMIssueValueType tValueType, bool bMultiLine,
			uint nMaxChars, int nMinValue, int nMaxValue, string strValues,
			Connection oConnection)
		{
			m_nId = nId;
			m_nType = nType;
			m_strName = strName;
			m_strLabel = strLabel;
			m_strDefault = strDefault;
			m_tValueType = tValueType;
			m_bMultiLine = bMultiLine;
			m_nMaxChars = nMaxChars;
			m_nMinValue = nMinValue;
			m_nMaxValue = nMaxValue;
			m_oIssue = null;

			// This splits strValues on ';'. For example, "Low;Medium;High" gives three entries, a
			// string with no ';' gives one entry, and a trailing ';' adds a final empty entry.
			// strValues must not be null.
			string strTempValues = strValues;
			m_astrValues = new List<string>();
			int nEndValue = strTempValues.IndexOf(';');
			while (nEndValue >= 0)
			{
				m_astrValues.Add(strTempValues.Substring(0, nEndValue));
				strTempValues = strTempValues.Substring(nEndValue + 1);
				nEndValue = strTempValues.IndexOf(';');
			}
			// The text after the last ';' is always added, so Values is never empty. An empty
			// strValues gives a list holding one empty string.
			m_astrValues.Add(strTempValues);
		}

		/// <summary>
		/// Unique identifier of this field.
		/// </summary>
		public uint Id
		{
			get { return m_nId; }
		}

		/// <summary>
		/// Identifier of the issue type that owns this field
		/// </summary>
		public uint Type
		{
			get { return m_nType; }
		}

		/// <summary>
		/// Name of this field
		/// </summary>
		public string Name
		{
			get { return m_strName; }
		}

		/// <summary>
		/// Label of this field (for display).
		/// </summary>
		public string Label
		{
			get { return m_strLabel; }
		}

		/// <summary>
		/// Default value of this field.
		/// </summary>
		/// <remarks>
		/// This value is not applied to existing issues.
		/// You can apply this value to a new issue as follows;
		/// <code>
		/// foreach (IssueField field in issue.Fields)
		///	{
		/// 	issue.AddIssueValueForUpdate(new IssueValue(field.Id, field.Default));
		/// }
		/// </code>
		/// </remarks>
		public string Default
		{
			get { return m_strDefault; }
		}

		/// <summary>
		/// The type of data this field can hold.
		/// </summary>
		public SDK.TPCMIssueValueType ValueType
		{
			get { return m_tValueType; }
		}

		/// <summary>
		/// Whether this field should be multi-line when displayed
		/// </summary>
		public bool MultiLine
		{
			get { return m_bMultiLine; }
		}

		/// <summary>
		/// If ValueType is pcmIssuevalueString, this is the maximum number of characters this field can hold.
		/// </summary>
		public uint MaxChars
		{
			get { return m_nMaxChars; }
		}

		/// <summary>
		/// If ValueType is pcmIssuevalueInteger, this is the minimum value for this field.
		/// </summary>
		public int MinValue
		{
			get { return m_nMinValue; }
		}

		/// <summary>
		/// If ValueType is pcmIssuevalueInteger, this is the maximum value for this field.
		/// </summary>
		public int MaxValue
		{
			get { return m_nMaxValue; }
		}

		/// <summary>
		/// If the ValueType is pcmIssuevalueEnum, this is a list of valid values.
		/// </summary>
		public List<string> Values
		{
			get { return m_astrValues; }
		}

		/// <summary>
		/// The value of this field for the issue being populated, null otherwise
		/// </summary>
		public string Value
		{
			get
			{
				// Nothing is cached. Each read makes a new IssueValueEnum over the bound issue and
				// looks this field's id up again.
				if (m_oIssue != null)
				{
					IssueValueEnum oEnum = new IssueValueEnum(m_oIssue);
					IssueValue oValue = oEnum.GetById((UInt16)m_nId);
					return oValue.Value;
				}
				return null;
			}
		}

		/// <summary>
		/// The value of this field for the issue being populated, null otherwise
		/// </summary>
		public IssueValue IssueValue
		{
			get
			{
				if (m_oIssue != null)
				{
					IssueValueEnum oEnum = new IssueValueEnum(m_oIssue);
					return oEnum.GetById((UInt16)m_nId);
				}
				return null;
			}
		}

		/// <summary>
		/// Informs this IssueField that it's value can be modified during an update etc
		/// </summary>
		/// <remarks>
		/// This also has the side effect of making the value available in the Value property.
		/// </remarks>
		public void PopulateForIssue(Issue oIssue)
		{
			// This stores only a reference. The field stays bound to that issue until it is called
			// again, and passing null makes Value and IssueValue return null again.
			m_oIssue = oIssue;
		}

		/// <summary>
		/// Validates a value against the constraints of this field
		/// </summary>
		/// <param name="strValue">
		/// The value to validate
		/// </param>
		/// <param name="strErrorMsg">
		/// A string to append any error msgs to
		/// </param>
		/// <returns>
		/// True if the value is valid, false otherwise
		/// </returns>
		public bool Validate(string strValue, ref string strErrorMsg)
		{
			switch (ValueType)
			{
				case SDK.TPCMIssueValueType.pcmIssuevalueString:
					{
						int nLength = strValue.Length;
						if (nLength > MaxChars)
						{
							// The message replaces whatever strErrorMsg held; it is not added to
							// it. The check uses strictly greater than, so a string exactly
							// MaxChars long passes.
							strErrorMsg = "Field '" + Name + "' must be shorter than '"
								+ MaxChars + "' characters\n";
							return false;
						}
					}
					break;
				case SDK.TPCMIssueValueType.pcmIssuevalueInteger:
					{
						// Every character must be a digit. For example, "12a" fails at index 2 and
						// the message names 'a'. An empty string passes this loop and skips the
						// range check below, so an empty value counts as valid.
						for (int n = 0; n < strValue.Length; n++)
						{
							if (Char.IsDigit(strValue, n) == false)
							{
								strErrorMsg = "Numeric Field '" + Name + "' cannot contain a '"
									+ strValue.Substring(n, 1) + "'\n";
								return false;
							}
						}
						// Make sure we have more than an empty string before testing for min / max
						if (strValue.Length > 0)
						{
							int nValue;
							// Both bounds are inclusive. With MinValue 1 and MaxValue 10, "10"
							// passes and "11" fails; a value past the 32-bit range fails too.
							if (!Int32.TryParse(strValue, out nValue) || nValue < MinValue || nValue > MaxValue)
							{
								strErrorMsg = "Field '" + Name + "' must be between '"
									+ MinValue + "' and '" + MaxValue + "'\n";
								return false;
							}
						}
					}
					break;
				// Bool, Enum, Date and None values are accepted without any check. Enum values are
				// not compared with Values here.
				case SDK.TPCMIssueValueType.pcmIssuevalueBool:
					break;
				case SDK.TPCMIssueValueType.pcmIssuevalueEnum:
					break;
				case SDK.TPCMIssueValueType.pcmIssuevalueDate:
					break;
				case SDK.TPCMIssueValueType.pcmIssuevalueNone:
					break;
			}
			return true;
		}
		

		// Private members
		private uint m_nId;
		private uint m_nType;
		private string m_strName;
		private string m_strLabel;
		private string m_strDefault;
		private SDK.TPCMIssueValueType m_tValueType;
		private bool m_bMultiLine;
		private uint m_nMaxChars;
		private int m_nMinValue;
		private int m_nMaxValue;
		private List<string> m_astrValues;
		private Issue m_oIssue;
	}
}
