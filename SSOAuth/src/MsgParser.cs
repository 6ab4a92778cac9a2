/*
 * Parses one XML message from a peer and, for query messages, builds the XML reply. CommManager
 * creates one per received message, calls bProcessMsg, writes ResponseString when the result is
 * nonzero, then disposes it. The element name chooses the action. LoadAll and LookupIP fill the
 * reply from UserDB, while AddUserInfo and RemoveUserInfo change UserDB and leave the reply empty.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Xml;


namespace SSOAuth
{
	internal class MsgParser : System.IDisposable
	{
		public MsgParser(string msg)
		{	
			m_Response = new StringBuilder();
			m_uMsgType = 0;		// unknown
			m_Message = msg;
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
		}
		
		/// <summary>
		/// Returns 1 when the whole document was read without exception. It returns 0 for an empty
		/// message or an XML error, and then no reply is built.
		/// </summary>
		public int bProcessMsg()
		{
			XmlTextReader xmlReader = null;
			Boolean bRespond = true;
			XmlParserContext context = new XmlParserContext(null, null, null, XmlSpace.None);
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();
			int bRet = 0;

			if (!string.IsNullOrEmpty(m_Message))
			{	
				try
				{
					xmlReader = new XmlTextReader(m_Message, XmlNodeType.Document, context);
					// External entities and DTDs are never fetched.
					xmlReader.XmlResolver = null;
					// Every element is visited, so the last recognised element decides the message
					// type. Add and remove changes already applied stay in UserDB even if a later
					// part of the document fails to parse.
					while (xmlReader.Read())
					{
						if (xmlReader.NodeType == XmlNodeType.Element)
						{
							if (xmlReader.Name.CompareTo("LoadAll")==0)
							{											
								m_uMsgType = 1;		// load all									
							}
							else if (xmlReader.Name.CompareTo("LookupIP")==0)
							{											
								m_uMsgType = 2;		// lookup IP					
								// Only the first ip attribute is kept. Without one, m_sIP stays
								// null and is passed to the lookup as is.
								while (xmlReader.MoveToNextAttribute())
								{	
									if (xmlReader.Name.CompareTo("ip")==0)
									{
										m_sIP = xmlReader.Value;
										break;
									}
								}	
							}
							else if (xmlReader.Name.CompareTo("AddUserInfo")==0)
							{
								vProcessUserInfo(xmlReader, 1);			
								m_uMsgType = 3;		// add user info
								// Any add or remove element cancels the reply, even if a LoadAll
								// or LookupIP element also appears.
								bRespond = false;
							}
							else if (xmlReader.Name.CompareTo("RemoveUserInfo")==0)
							{
								vProcessUserInfo(xmlReader, 0);			
								m_uMsgType = 4;		// remove user info
								bRespond = false;
							}
						}
					}
					if (bRespond == true)
					{			
						vBuildResponse();
					}
					bRet = 1;
				}
				catch (Exception e)
				{	
					eventLog.WriteEntry("[MsgParser.cpp:85]  " + e.ToString(), EventLogEntryType.Error);
					eventLog.WriteEntry("XML Message: " + m_Message);
				}
				finally
				{	
					if (xmlReader != null)
					{
						xmlReader.Close();
						xmlReader.Dispose();
					}
				}
				if (context != null)
				{
					if (context as IDisposable != null)
					{
						((IDisposable)context).Dispose();
					}
				}
			}

			return bRet;
		}

		public string ResponseString()
		{
			return m_Response.ToString();
		}
		
		/// <summary>
		/// With no recognised element, the reply is an empty SSOServer element with ready="true".
		/// </summary>
		private void vBuildResponse()
		{
			UserDB colUsers = UserDB.GetInstance();		
			m_Response.Append("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n");
			m_Response.Append("<SSOServer ");
			m_Response.Append("ready=\"true\">");		
						
			switch (m_uMsgType)
			{
                case 1:				
				m_Response.Append(colUsers.AllItemsToXML());	
				break;				

                case 2:					
				m_Response.Append(colUsers.ItemByIPToXML(m_sIP));
				break;

				default:
				break;
			}
			m_Response.Append("</SSOServer>");

		}
		
		/// <summary>
		/// Add/Remove User info typically recieved from SSOClients.  Accepts valid XML or 
		/// XML Fragment looking for attributes from the stream to build an UserInformation Object
		/// </summary>
		/// <param name="xmlReader">Stream containing XML</param>	
		/// <param name="bAddUser">1 tells method to add the object to the collection, 0 remove it from the collection</param>	
		/// <returns></returns>
		private void vProcessUserInfo(XmlTextReader xmlReader, int bAddUser)
		{
			UserInfo user;
			UserDB colUsers = UserDB.GetInstance();
			string computerName = null;
			string computerIP = null;
			string userName = null;
			string domainName = null;
			string logonID = null;

			if (xmlReader.MoveToNextAttribute())
			{
				do 
				{
					if(xmlReader.Name.CompareTo("id") == 0)
					{
						logonID = xmlReader.Value;						
					}
					else if(xmlReader.Name.CompareTo("name") == 0)
					{
						userName = xmlReader.Value;
					}
					else if(xmlReader.Name.CompareTo("ip") == 0)
					{
						computerIP = xmlReader.Value;
					}
					else if(xmlReader.Name.CompareTo("computer") == 0)
					{
						computerName = xmlReader.Value;
					}
					else if(xmlReader.Name.CompareTo("domain") == 0)
					{
						domainName = xmlReader.Value;
					}
				} while(xmlReader.MoveToNextAttribute());
			}

			if (!(string.IsNullOrEmpty(userName)) && !(string.IsNullOrEmpty(computerIP)))
			{					
				DateTime dt = DateTime.UtcNow;  //Universal Time
				user = new UserInfo(computerName, computerIP, userName, domainName, logonID, dt);
				if (bAddUser != 0)
				{
					colUsers.UpdateItem(user);
				}
				else
				{
					colUsers.RemoveItem(user);				
				}
				if (user != null)	
				{
					user.Dispose();
				}
			}
		}

		// Message is  in XML Format  
		private string m_Message;
		private StringBuilder m_Response;
		private string m_sIP;				// For LOOKUPIP
		/// <summary>
		/// 0 for none, 1 LoadAll, 2 LookupIP, 3 add, 4 remove.
		/// </summary>
		private ushort m_uMsgType;
	}
}
