using System;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;


namespace Brarora
{
    static class Program
    {
		public const int INST_MUTEXDENIED = 101;
   		/// <summary>
   		/// The Global prefix makes the name visible across all sessions on the machine.
   		/// </summary>
   		private const String GLOBAL_GTAMUTEX_NAME = "Global\\SoldebexBraroraMutex";

        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static int Main()
        {
			Mutex BraroRaMutex=null;
			Boolean BraroRaMutexCreatedNew;
			MutexSecurity mutexSecurity = new MutexSecurity();
			// Everyone gets only Synchronize rights on the mutex.
			SecurityIdentifier sid = 
				new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			mutexSecurity.AddAccessRule(
				new MutexAccessRule(sid, 
				MutexRights.Synchronize, AccessControlType.Allow));

			// test and create gtAmutex
			try
			{
				BraroRaMutex = new Mutex(false, GLOBAL_GTAMUTEX_NAME, 
				                             out BraroRaMutexCreatedNew, 
				                             mutexSecurity);
				// Only the creator waits, because the mutex was made unowned. WaitOne gives this
				// thread ownership, which the ReleaseMutex call after the window closes needs.
				if (BraroRaMutexCreatedNew)
					BraroRaMutex.WaitOne();
			}
			catch (UnauthorizedAccessException)
			{
				// The mutex exists already and its access list only grants Synchronize.
				BraroRaMutexCreatedNew = false;
			}
			catch (System.Exception e)
			{
				Console.WriteLine(
					string.Format("Cannot create mutex: {0}", e.Message));
				return  10;
			}
			
			// A second instance exits with code 15 rather than throwing.
			if (!BraroRaMutexCreatedNew)
			{
				// cannot create mutex as allready created by an other instance of BraroRa
				Console.WriteLine(string.Format("Mutex allready created."));
				
				// ====================================================
				// /!\ return (do not raise Exception)
				return  15;
			}
			
         	Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
			
			// Must run on the thread that called WaitOne, which is this Main thread; releasing
			// from any other thread throws.
			BraroRaMutex.ReleaseMutex();
			BraroRaMutex.Close();

			return 0;
        }
    }
}
