/*
 * Singleton whose timer callback runs WFSRestart.bat from the application base directory when
 * exitFlag was set during one timer interval but not during the next.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace WorkflowAPI.ResponseHandler.Utilities
{
    public class ChekTimer
    {
        private static  ChekTimer instance = null;
        public System.Timers.Timer aTimer;
        private static String restartbatchpath = AppDomain.CurrentDomain.BaseDirectory;
        public bool exitFlag { get; set; }

        public bool IsrestartRequired { get; set; }

        public static ChekTimer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ChekTimer();
                }
                return instance;
            }
        }

        public void RestartServiceBatch()
        {
            try
            {
                // Any exception from starting the batch file is discarded.
                Process.Start(restartbatchpath + "WFSRestart.bat");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each tick copies exitFlag into IsrestartRequired and clears it; e.g. tick 1 sees
        /// exitFlag true, so IsrestartRequired becomes true, then tick 2 sees exitFlag false with
        /// IsrestartRequired true and runs the batch.
        /// </summary>
        public void Check_timeelaped(Object source, ElapsedEventArgs e)
        {
            if (!exitFlag )
            {
                if (IsrestartRequired != exitFlag)
                {
                    IsrestartRequired = exitFlag;
                    RestartServiceBatch();
                }
            }
            IsrestartRequired = exitFlag;
            exitFlag =false;
        }
    }


}
