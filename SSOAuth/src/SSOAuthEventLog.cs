/*
 * Provides one shared EventLog bound to the Application log under the service's name. GetInstance
 * creates it on first use under a mutex, and Initialize sets Log and Source. The one-argument
 * WriteEntry goes through the static EventLog call with that name. Calls that pass an entry type
 * use the inherited instance method, which relies on the Source set in Initialize.
 */
using System.Diagnostics;
using System.Threading;
using System.Runtime.ExceptionServices;

namespace SSOAuth
{
	/// <summary>
	/// Singleton EventLog Wrapper.  Basically the wrapper allows to use 
	/// common method calls.  
	/// </summary>
	public class SSOAuthEventLog : System.Diagnostics.EventLog
	{
		private static SSOAuthEventLog instance;
		private static Mutex mutexClass = new Mutex();

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
			if (disposing)
			{
				try
				{
					if (mutexClass != null)
					{
						mutexClass.Dispose();
					}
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

		public void WriteEntry(string message)
		{
			// Writes an Information entry with the service name as source.
			EventLog.WriteEntry(SSOAuthWinService.m_appName, message);
		}

		
		public static SSOAuthEventLog GetInstance()
		{			
			if (instance == null)
			{
                mutexClass.WaitOne();
                // Rechecked under the mutex so only one instance is created. It is published only
                // after Initialize, so other callers never see it half set up.
                if (instance == null)
				{
					SSOAuthEventLog log = new SSOAuthEventLog();
					log.Initialize();
					instance = log;
				}
                mutexClass.ReleaseMutex();
			}
			
			return instance;
		}

		private SSOAuthEventLog() 
		{			
		}
		
		private void Initialize()
		{
			// BeginInit and EndInit set Log and Source together as one step.
			this.BeginInit();
			//	 Assign the log and source of this EventLog instance.     			
			this.Log = "Application";	
			this.Source = SSOAuthWinService.m_appName; 										
			this.EndInit();
		}		
	}
}
