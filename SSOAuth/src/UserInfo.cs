using System;
using System.Security.Principal;

namespace SSOAuth
{
	public class UserInfo : IDisposable
	{		 
		public UserInfo(string computerName, string computerIP, string userName,
			string domainName, string logonID, DateTime dateTimeStamp)
		{
			m_ComputerName = computerName;
			m_ComputerIP = computerIP;
			m_UserName = userName;
			m_Domain = domainName;
			m_LogonID = logonID;
			m_DateTimeStamp = dateTimeStamp;
		}

		// public implementation of Dispose pattern.
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				vCleanup();
			}
		}
		
		public void Dispose()
		{			
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		private void vCleanup()
		{
			if (m_DateTimeStamp != null)
			{
				if (m_DateTimeStamp as IDisposable != null)
				{
					((IDisposable)m_DateTimeStamp).Dispose();
				}
			}			
		}
		
		private string EncodeXML(string xml)
		{
			return (xml.Replace(@"&", @"&amp;").
				Replace(@"<", @"&lt;").
				Replace(@">", @"&gt;").
				Replace("\"", @"&quot;").
				Replace(@"'", @"&apos;"));
		}

		/// <summary> 
		/// One whole message: the record as a TAG element inside SSOAuth, each field an
		/// attribute, a null field as "".
		/// </summary>	
		public string ToXML(string tag)
		{
			return "<SSOAuth><" + tag +
				" id=\"" + EncodeXML(m_LogonID ?? "") +
				"\" name=\"" + EncodeXML(m_UserName ?? "") +
				"\" ip=\"" + EncodeXML(m_ComputerIP ?? "") +
				"\" computer=\"" + EncodeXML(m_ComputerName ?? "") +
				"\" domain=\"" + EncodeXML(m_Domain ?? "") +
				"\" group=\"" + EncodeXML(m_Group ?? "") +
				"\" fullName=\"" + EncodeXML(m_FullName ?? "") +
				"\" memberGroups=\"" + EncodeXML(m_MemberGroups ?? "") +
				"\" /></SSOAuth>";
		}

		/// <summary> 
		/// GROUP property
		/// </summary>	
		public string Group()
		{ return (m_Group); }

		public void Group(string group)
		{ m_Group = string.Copy(group); }

		/// <summary> 
		/// FULLNAME property
		/// </summary>	
		public string FullName()
		{ return (m_FullName); }

		public void FullName(string fullName)
		{ m_FullName = string.Copy(fullName); }
		
		/// <summary> 
		/// MEMBERGROUPS property
		/// </summary>	
		public string MemberGroupList()
		{ return (m_MemberGroups); }

		public void MemberGroupList(string memberGroups)
		{ m_MemberGroups = string.Copy(memberGroups); }

		/// <summary> 
		/// COMPUTERNAME Method
		/// </summary>	
		public string ComputerName()
		{ return (m_ComputerName); }

		/// <summary> 
		/// COMPUTERIP Method
		/// </summary>		
		public string ComputerIP()
		{ return (m_ComputerIP); }

		/// <summary> 
		/// USERNAME Method
		/// </summary>		
		public string UserName()
		{ return (m_UserName); }

		/// <summary> 
		/// DOMAIN Method
		/// </summary>		
		public string Domain()
		{ return (m_Domain); }

		/// <summary> 
		/// LOGONID Method
		/// </summary>		
		public string LogonID()
		{ return (m_LogonID); }

		/// <summary> 
		/// DATETIMESTAMP Method
		/// </summary>		
		public ValueType DateTimeStamp()
		{ return (m_DateTimeStamp); }

		private string m_ComputerName;	// COMPUTERNAME
		private string m_ComputerIP;	// COMPUTERIP
		private string m_UserName;		// USERNAME
		private string m_Group;			// GROUPNAME
		private string m_Domain;		// DOMAINNAME
		private string m_FullName;		// MACHINE\USERNAME
		private string m_LogonID;		// LOGONID
        private string m_MemberGroups;  // MEMBERGROUPS
		private ValueType m_DateTimeStamp;	// DATETIMESTAMP
	}
}
