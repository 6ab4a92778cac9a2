/*
 * Runs XML message exchange over TLS on TCP, in a server role, a client role, or both.
 * vServerStart loads a certificate from the local machine store and listens on a port. It hands
 * each accepted connection to its own thread, which authenticates with TLS 1.2 and loops
 * ReadMessage, MsgParser.bProcessMsg and vSendResponse until the peer goes. vClientConnect runs
 * the same read, parse and reply loop on the calling thread against a remote server. All of this
 * state lives in the one instance from GetInstance: the client socket and stream that
 * vSendClientMsg writes to, the listener that vServerStop stops, and the certificate every server
 * thread uses.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Authentication;
using System.Runtime.ExceptionServices;

namespace SSOAuth
{
	/// <summary>
	/// Manages all the server communications using XML
	/// </summary>
	public class CommManager : System.ComponentModel.Component
	{
		/// <summary>
		/// Creates the container that vCleanup disposes.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}	
		/// <summary>
		///  singleton
		/// </summary>
		private static CommManager instance;
		/// <summary>
		/// Guards only the creation of the shared instance in GetInstance.
		/// </summary>
		private static Mutex mutexClass = new Mutex();
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private int m_port;
		/// <summary>
		/// The client-role socket and TLS stream are set by vClientConnect and used by
		/// vSendClientMsg from other callers; both are null whenever no client session is open.
		/// </summary>
		private TcpClient m_ssoAuthClient;
		private SslStream m_sslStreamClient;
		private string m_sRemoteAddr;
		private TcpListener m_ssoAuthServer;
		/// <summary>
		/// Chosen by bServerLoadCert and read by every client thread in AuthenticateAsServer, so
		/// reloading it affects handshakes that start later.
		/// </summary>
		private X509Certificate m_serverCert;			

		public static CommManager GetInstance()
		{			
			// The null test is repeated under the mutex, so two callers that both see null create
			// only one instance.
			if (instance == null)
			{
                mutexClass.WaitOne();
                if (instance == null)
				{
					instance = new CommManager();					
				}
                mutexClass.ReleaseMutex();
			}
			return instance;
		}	
		
		/// <summary>
		/// Blocks the caller for the whole session and returns only after the connection ends and
		/// both fields are cleared.
		/// </summary>
		public void vClientConnect(string remoteAddress, int port)
		{			
			string msgFromServer = null;
			MsgParser parser = null;
			
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();
			eventLog.WriteEntry("Initializing Client");

			// Replaces any earlier client socket, so vSendClientMsg always writes to the newest
			// session.
			m_ssoAuthClient = new TcpClient();
			try
			{
				m_ssoAuthClient.Connect(remoteAddress, port);
       			m_sslStreamClient = new SslStream(
                    m_ssoAuthClient.GetStream(), 
                    false,
                    new RemoteCertificateValidationCallback(bValidateServerCert),
                    null
                    );
				// The host name given here is matched against the server certificate, and
				// bValidateServerCert rejects any mismatch or chain error.
				m_sslStreamClient.AuthenticateAsClient(remoteAddress);
				
				if (m_ssoAuthClient.Connected)
				{
					eventLog.WriteEntry("Connected to " + remoteAddress);
				}				
				
				// The loop ends only when a Disconnect call below clears Connected, after an empty
				// read or any exception while reading, parsing or replying.
				while(m_ssoAuthClient.Connected)
				{
					parser = null;
					try
					{
						msgFromServer = ReadMessage(m_sslStreamClient);
						if (!string.IsNullOrEmpty(msgFromServer))
						{
							parser = new MsgParser(msgFromServer);
							// A nonzero result means the XML parsed. For add and remove messages
							// the response is an empty string, so zero bytes are written.
							if (parser.bProcessMsg() != 0)
							{
								vSendResponse(m_sslStreamClient, parser.ResponseString());
							}
						}
						else
						{
							m_ssoAuthClient.Client.Disconnect(false);
						}
					}
					catch (System.Exception e)
					{
						m_ssoAuthClient.Client.Disconnect(false);
						eventLog.WriteEntry("[CommManager.cpp:133]  " + e.ToString(), EventLogEntryType.Error);
					}
					if(parser != null)
					{
						parser.Dispose();
					}
				}
			}
			catch (System.Security.Authentication.AuthenticationException e)
			{
				eventLog.WriteEntry("[CommManager.cpp:144]  " + e.ToString(), EventLogEntryType.Error);
			}
			catch (System.ArgumentNullException e)
			{	
				eventLog.WriteEntry("[CommManager.cpp:149]  " + e.ToString(), EventLogEntryType.Error);				
			}
			catch (System.Net.Sockets.SocketException e)
			{    
				eventLog.WriteEntry("[CommManager.cpp:154]  " + e.ToString(), EventLogEntryType.Error);
			}
			finally
			{	
				// Exception types other than the three caught above still pass through this block,
				// so the socket is closed before they reach the caller.
				if (m_sslStreamClient != null)
				{
					m_sslStreamClient.Close();
				}
				m_ssoAuthClient.Close();
			}
			// Clearing the fields makes vSendClientMsg log "disconnected" instead of writing to a
			// closed stream.
			if (m_sslStreamClient != null)	
			{
				m_sslStreamClient.Dispose();
				m_sslStreamClient=null;
			}
			if (m_ssoAuthClient != null)	
			{
				m_ssoAuthClient.Dispose();
			
				m_ssoAuthClient=null;
			}
		}		
		
		/// <summary>
		/// Accepts only when TLS reports no policy error. Returning false makes
		/// AuthenticateAsClient throw AuthenticationException, which vClientConnect logs.
		/// </summary>
		private static Boolean bValidateServerCert(
            	object sender,
                          X509Certificate certificate,
                          X509Chain chain,
                          SslPolicyErrors sslPolicyErrors)
    	{   
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();
			if (sslPolicyErrors != SslPolicyErrors.None)
			{
				eventLog.WriteEntry("Server certificate rejected: " + sslPolicyErrors.ToString(), EventLogEntryType.Warning);
				return false;
			}
            return true;
        }
		
		/// <summary>
		/// Starts up the TCP Server, listens each request from client
		/// </summary>
		/// <returns></returns>
		public void vServerStart(string certSubject, int port)
		{						
			TcpClient client = null;
			Thread t=null;            
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

			// Without a certificate no TLS handshake can succeed, so the server does not listen at
			// all.
			if (bServerLoadCert(certSubject) == 0)
			{
				eventLog.WriteEntry("Error loading server certificate", EventLogEntryType.Error);
				return;
			}			
			int attempts = 0; 
			// Retries binding the port. If it stays busy, each of the five attempts logs a warning
			// and sleeps 10 s, so the method gives up after about 50 s.
			while (attempts < 5) 
			{
				try
				{
					// A listener left by an earlier run is reused; vServerStop sets the field to
					// null so the next start builds a new one.
					if (m_ssoAuthServer == null)
					{
						m_ssoAuthServer = new TcpListener(IPAddress.Any, port);
					}

					// This must be set before Start binds the socket.
					m_ssoAuthServer.Server.ExclusiveAddressUse = false; 					
					m_ssoAuthServer.Start();
					eventLog.WriteEntry("Server Ready");
					// Once listening succeeds, attempts is set to 5. Any later exception,
					// including the SocketException raised by vServerStop interrupting the accept,
					// then only logs and ends the method, with no retry.
					attempts = 5;

					while (true)
					{
						// Blocks until a client connects; each connection gets its own thread, so
						// the thread count grows with the number of open connections.
						client = m_ssoAuthServer.AcceptTcpClient();
						t=new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(vProcessClientThread));										
						t.Start(client);
					}
				}
				catch (System.ArgumentNullException e)
				{	
					eventLog.WriteEntry("[CommManager.cpp:202]  " + e.ToString(), EventLogEntryType.Error);
				}
				catch (System.Net.Sockets.SocketException)
				{
					// This will occur if the TCP port is still in use from shutting down. The while loop will try again on 
					// subsequent attempts. 
					if (attempts < 5) 
					{
						eventLog.WriteEntry("Socket Unavailable, Attempt: " + (attempts+1) + " of " + 5, EventLogEntryType.Warning);
						System.Threading.Thread.Sleep(10000);  // 10 second wait prior to retrying to let the port clear. 
					}
				}
				catch (System.Exception e)
				{					
					eventLog.WriteEntry("[CommManager.cpp:223]  " + e.ToString(), EventLogEntryType.Error);
				}	
				attempts++;
			}						
		}
		
		/// <summary>
		/// Closes down the TcpSocket Server
		/// </summary>
		public void vServerStop()
		{					
			// Stopping the listener wakes the thread blocked in vServerStart's accept loop with a
			// SocketException.
			if (m_ssoAuthServer != null)
			{
				m_ssoAuthServer.Stop();
				if (m_ssoAuthServer as IDisposable != null)
				{
					((IDisposable)m_ssoAuthServer).Dispose();	
				}
				m_ssoAuthServer = null;
			}
		}
		
		 
		/// <summary>
		/// Writes the text as raw UTF-8 with no length prefix. ReadMessage ends a message only when
		/// it sees a closing SSOClient or SSOAuth tag, so the text must contain one.
		/// </summary>
		public void vSendClientMsg(string message)
		{		
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

			if (m_ssoAuthClient != null && m_ssoAuthClient.Connected)
			{
				Encoding utf8 = Encoding.UTF8;
                m_sslStreamClient.Write(utf8.GetBytes(message));
                m_sslStreamClient.Flush();
				if (utf8 as IDisposable != null)
				{
					((IDisposable)utf8).Dispose();
				}
			}
			else
			{
				eventLog.WriteEntry("Unabled to send message, client disconnected");
			}
		}
		/// <summary>
		///  Ensuring Cleanup
		/// </summary>
		private void vCleanup()
		{					
			if (components != null)
			{
				components.Dispose();
			}
			if (m_ssoAuthServer != null)
			{
				if (m_ssoAuthServer as IDisposable != null)
				{
					((IDisposable)m_ssoAuthServer).Dispose();
				}
			}
			if (m_serverCert != null)
			{
				m_serverCert.Dispose();
			}			
			if (m_ssoAuthClient != null)
			{
				m_ssoAuthClient.Dispose();
			}
			if (m_sslStreamClient != null)
			{
				m_sslStreamClient.Dispose();
			}			
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		private CommManager(IContainer container)
		{	
			bool bFinishConstruct = false;

			// Required for Windows.Forms Class Composition Designer support
			try
			{
				container.Add(this);
				InitializeComponent();
				vInitialize();
				bFinishConstruct = true;
			}
			finally
			{	
				// If construction throws, the component is disposed before the exception leaves
				// the constructor.
				if (!bFinishConstruct)
				{
					base.Dispose(true);
				}
			}
		}

		
		/// <summary>
		/// Constructor
		/// </summary>
		private CommManager()
		{	
			bool bFinishConstruct = false;

			try
			{
				InitializeComponent();
				vInitialize();
				bFinishConstruct = true;
			}
			finally
			{	
				if (!bFinishConstruct)
				{
					base.Dispose(true);
				}
			}
		}
		
		private void vInitialize()
		{	
			m_ssoAuthClient = null;
			m_sslStreamClient = null;
			m_sRemoteAddr = null;
			m_ssoAuthServer = null;
			m_serverCert = null;
		}

		/// <summary>
		/// Returns 1 when a certificate was chosen and 0 otherwise. Any error is logged and also
		/// yields 0.
		/// </summary>
		private int bServerLoadCert(string certSubject)
		{
			X509Store certStore = null;
			X509Certificate2Collection collection;
			X509Certificate2Collection results;
			int bret = 0;
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();
	
			// Releases the previous certificate so a reload replaces it.
			if (m_serverCert != null)
			{
				m_serverCert.Dispose();
				m_serverCert = null;
			}

			try
			{
				// Opens the local machine Personal store read-only.
				certStore = new X509Store(StoreLocation.LocalMachine);
				certStore.Open(OpenFlags.ReadOnly);
				
				collection = certStore.Certificates;
				// Keeps only certificates that allow key encipherment and pass validation; with
				// none, nothing is chosen even if a subject matches.
				results = collection.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.KeyEncipherment, true);
				if (results.Count > 0)
				{
					if (!string.IsNullOrEmpty(certSubject))
					{
						// The name search walks the whole store, comparing the simple name
						// case-insensitively.
						foreach (X509Certificate2 certFound in collection)
						{
							string subject = certFound.GetNameInfo(X509NameType.SimpleName, false);
							if (string.Compare(certSubject, subject, true) == 0)
							{
								m_serverCert = certFound;
								vPrintCertInfo(certFound, true);
								bret = 1;
								break;
							}
						}
					}				
					// Falls back when no subject was given or no name matched. For example, an
					// unmatched subject yields the first valid key-encipherment certificate.
					if (m_serverCert == null)
					{
						m_serverCert = results[0];
						vPrintCertInfo(results[0], true);
						bret = 1;
					}
				}											
			}
			catch (Exception e)
			{				
				eventLog.WriteEntry("[CommManager.cpp:319]  " + e.ToString(), EventLogEntryType.Error);
			}
			finally
			{	
				if (certStore != null)
				{
					certStore.Close();
				}
			}
			return bret;
		}
		
		/// <summary>
		/// Thread body for one accepted connection. It owns the TcpClient and closes it on every
		/// exit path.
		/// </summary>
		private void vProcessClientThread(object obj)
		{			
			TcpClient client;
			string msgFromClient;
			MsgParser parser;
			SslStream sslStream = null;
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

			client = (TcpClient) obj;					
			EndPoint clientIP = client.Client.RemoteEndPoint;
			eventLog.WriteEntry("Client Connected: " + clientIP.ToString());
			
			try
			{
				sslStream = new SslStream(client.GetStream(), false);								
				// Requires no client certificate, allows only TLS 1.2 and skips revocation checks.
				// A failed handshake skips the loop and closes the connection.
				sslStream.AuthenticateAsServer(m_serverCert, false, SslProtocols.Tls12, false);
				while (client.Connected)
				{
					try
					{							
						msgFromClient = ReadMessage(sslStream);
						if (!string.IsNullOrEmpty(msgFromClient))
						{
							parser = new MsgParser(msgFromClient);
							eventLog.WriteEntry("Message (" + clientIP.ToString() + "): " + msgFromClient);
							if (parser.bProcessMsg() != 0) 
							{
								vSendResponse(sslStream, parser.ResponseString());
							}
							if(parser != null)
							{
								parser.Dispose();
							}
							parser = null;
						}
						else
						{
							// An empty read means end of stream or a read error, so disconnecting
							// here ends the loop.
							client.Client.Disconnect(false);
						}
					}
					catch (System.Exception e)
					{
						client.Client.Disconnect(false);
						eventLog.WriteEntry("[CommManager.cpp:415]  " + e.ToString(), EventLogEntryType.Error);
					}
				}	
			}
			catch (System.Security.Authentication.AuthenticationException e)
			{
				eventLog.WriteEntry("[CommManager.cpp:421]  " + e.ToString(), EventLogEntryType.Error);
			}
			catch (System.Exception e)
			{			
				eventLog.WriteEntry("[CommManager.cpp:426]  " + e.ToString(), EventLogEntryType.Error);
			}
			finally
			{		
				if (sslStream != null)
				{
					sslStream.Close();
					sslStream.Dispose();
				}
			}
			eventLog.WriteEntry("Client Disconnected: " + clientIP.ToString());
			if (client != null)
			{
				client.Close();
				client.Dispose();
			}
		}
		
		
		/// <summary>
		/// Gathers decoded text in blocks of up to 8192 bytes. It stops after the block that brings
		/// a closing SSOClient or SSOAuth tag, or at end of stream. Any bytes after the tag in that
		/// same block stay in the result.
		/// </summary>
		private string ReadMessage(SslStream sslStream)
		{	
			int bytes = -1;
			StringBuilder messageData = new StringBuilder();
			byte[] buffer = new byte[8192];
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();

			try
			{
				// Read the message sent by the peer.
				// The message ends with a closing SSOClient or SSOAuth element.
				do
				{
					// Read the next block of the message.
					bytes = sslStream.Read(buffer, 0, buffer.Length);
					if (bytes <= 0)
					{
						break;
					}
					
					// A block that decodes to no characters is skipped.
					if (Encoding.UTF8.GetCharCount(buffer, 0, bytes) > 0)
					{
						messageData.Append(Encoding.UTF8.GetString(buffer, 0, bytes));
						
						if(messageData.ToString().Contains("</SSOClient>") ||
							messageData.ToString().Contains("</SSOAuth>"))
						{
							break;
						}
					}

				}while (bytes !=0 );
			}
			catch (System.IO.IOException e)
			{	
				eventLog.WriteEntry("[CommManager.cpp:253]  " + e.ToString(), EventLogEntryType.Error);
			}

				return messageData.ToString();
		}
		
		private void vPrintCertInfo(X509Certificate2 cert, Boolean bSelected)
		{
			SSOAuthEventLog eventLog = SSOAuthEventLog.GetInstance();
			
			string sKeyUsage = null;
			
			// Takes the first extension whose OID matches and reads it as an
			// X509KeyUsageExtension; if there is none, the log shows "Unknown".
			for(IEnumerator enumerator = cert.Extensions.GetEnumerator();
        		enumerator.MoveNext();)
			{
				X509Extension current = (X509Extension) enumerator.Current;
				if(current.Oid.Value.CompareTo("2.5.29.15") == 0)
				{
					sKeyUsage = string.Copy(((X509KeyUsageExtension) current).Format(false));   
					break;
				}
			}						
			
			eventLog.WriteEntry(
				String.Format("{0} Certificate:\n[Subject]: {1}\n[Issuer]: {2}\n[Effective]: {3}\n[Expires]: {4}\n[Key Usage]: {5}\n",
					(bSelected ? "Selected ": "Stored "), 
					cert.Subject, 
					cert.Issuer,
					cert.GetEffectiveDateString(),
					cert.GetExpirationDateString(),
					(string.IsNullOrEmpty(sKeyUsage) ? "Unknown" : sKeyUsage)));
		}

		/// <summary>
		/// Same unframed UTF-8 write as vSendClientMsg, but on the stream of whichever session is
		/// replying.
		/// </summary>
		private void vSendResponse(SslStream sslStream, string response)
		{
			Encoding utf8 = Encoding.UTF8;
			sslStream.Write(utf8.GetBytes(response)); 
			sslStream.Flush(); 
			if (utf8 as IDisposable != null)
			{
				((IDisposable)utf8).Dispose();
			}
		}

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
			// Cleanup runs only for explicit disposal, and the base dispose still runs if cleanup
			// throws.
			if (disposing)
			{
				try
				{
                    vCleanup();                    
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
        }
	}
}
