/*
 * Runs overridable work repeatedly on a System.Timers.Timer, one run at a time. StartService arms
 * the timer for one second, and each tick that finds no run in progress stops the timer, marks a
 * run as started and calls DoWork. The base DoWork calls WorkComplete, which clears the running
 * flag and, unless paused or stopped, re-arms the timer with TimerInterval. An override must call
 * base.DoWork() or throw for another run to be scheduled. Pause, continue and stop work through
 * the paused flag and the timer, and Dispose stops the service before releasing the timer.
 */
namespace VelroVia.API
{
    using System;
    using System.Timers;
    using Evmeria.EmisWeb.Logging;

    public abstract class EvmeriaService : IDisposable
    {
        #region Contructors
        public EvmeriaService()
        {
            m_timer = new System.Timers.Timer();
            m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Raised on a thread-pool thread for each tick. The running check skips ticks that arrive
        /// during a run, and stopping the timer first keeps it from ticking again until
        /// WorkComplete re-arms it.
        /// </summary>
        void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (m_running == false)
            {
                Logger.LogInfo(this.ToString(), "Timer elapsed, service not running", false);
                m_timer.Stop();
                Logger.LogInfo(this.ToString(), "Timer stopped", false);

				m_running = true;
				Logger.LogInfo(this.ToString(), "Running set to true, calling dowork()", false);
				try
				{
					DoWork();
				}
				catch (System.Exception x)
				{
					Logger.LogError(this.ToString(), x.Message, true);
					if (x.InnerException != null)
					{
						Logger.LogError(this.ToString(), x.InnerException.Message, true);
					}
					// An override that threw before base.DoWork() still schedules the next run.
					if (m_running)
					{
						this.WorkComplete("WorkCompleteWithError for service, checking status before sleep");
					}
				}
				Logger.LogInfo(this.ToString(), "dowork() complete and out of base class", false);
			}
        }
        #endregion

		#region Methods
		/// <summary>
		/// The base version only schedules the next run. Overrides do their work and then call
		/// this, because it is the only path here that clears m_running after a normal run.
		/// </summary>
		protected virtual void DoWork()
        {
            try
            {
				Logger.LogInfo(this.ToString(), "workcomplete() about to be called from virtual dowork()", true);
				WorkComplete("WorkComplete for service, checking status before sleep");
            }
            catch (System.Exception x)
            {
                // WorkComplete catches its own exceptions, so this is reached only when the log
                // call above throws. Calling WorkComplete here still clears the flag and
                // reschedules.
                this.WorkComplete("WorkCompleteWithError for service, checking status before sleep");
                Logger.LogError(this.ToString(), x.Message, true);
                if (x.InnerException != null)
                {
                    Logger.LogError(this.ToString(), x.InnerException.Message, true);
                }
            }
        }

        private void WorkComplete(string msg)
        {
            try
            {
                // Cleared whether or not the service is paused, so a later ContinueService tick
                // can start a new run.
                m_running = false;

                Logger.LogInfo(this.ToString(), msg, false);

                if (m_paused == false)
                {
                    //wait n seconds before next run

                    m_lastStarted = System.DateTime.Now;
                    // With the default of 10000, the next tick fires 10 seconds after this run
                    // ends. Runs are therefore spaced by their own duration plus the interval, not
                    // on a fixed grid.
                    m_timer.Interval = m_totalInterval;

					Logger.LogInfo(this.ToString(), string.Format("timer interval is  {0}",m_totalInterval.ToString()), false); 
					
					Logger.LogInfo(this.ToString(), "Timer starting", false);
                    m_timer.Start();
                    Logger.LogInfo(this.ToString(), "Timer Started", false);
                }
			}
            catch (System.Exception x)
            {
                Logger.LogError(this.ToString(), x.Message, true);
                if (x.InnerException != null)
                {
                    Logger.LogError(this.ToString(), x.InnerException.Message, true);
                }
                
            }
        }
        #endregion

        #region Properties
        /// <summary>
		/// timer interval 
        /// </summary>
		public int TimerInterval
		{
			get { return m_totalInterval; }
			set { m_totalInterval = value; }
		}

		/// <summary>
		/// api interval 
		/// </summary>
		public int ApiInterval
		{
			get { return m_ApiInterval; }
			set { m_ApiInterval = value; }
		}

        #endregion

        #region Service Controls
        public void StartService()
        {
            try
            {
                m_paused = false;
                m_lastStarted = System.DateTime.Now;
                // The first run starts about one second after StartService, not after
                // TimerInterval.
                m_timer.Interval = 1000; //1 second
                m_timer.Start();
            }
            catch (System.Exception x)
            {
                Logger.LogError(this.ToString(), x.Message, true);
                if (x.InnerException != null)
                {
                    Logger.LogError(this.ToString(), x.InnerException.Message, true);
                }
            }
        }

        public void PauseService()
        {
            try
            {
                //determine how long till the next work is scheduled....
                double dCurrentDifference = (System.DateTime.Now.Subtract(m_lastStarted)).TotalMilliseconds;
                // Suppose the interval is 10000 and the timer was armed 4000 ms ago: this leaves
                // 6000. If 10000 ms or more have passed, the result is zero or less, and the full
                // interval is used instead.
                int sleepInterval = m_totalInterval - (int)dCurrentDifference;
                if (sleepInterval <= 0)
                {
                    sleepInterval = m_totalInterval;
                }

                m_paused = true;
                // The remaining time is kept on the timer, because ContinueService only restarts
                // the timer and does not set its interval.
                m_timer.Interval = sleepInterval;
                m_timer.Stop();
                //no need to start it
            }
            catch (System.Exception x)
            {
                Logger.LogError(this.ToString(), x.Message, true);
                if (x.InnerException != null)
                {
                    Logger.LogError(this.ToString(), x.InnerException.Message, true);
                }
            }
        }

		/// <summary>
		/// Continue the paused service
		/// </summary>
		public void ContinueService()
        {
            try
            {
                m_paused = false;
                // Uses whatever interval was last set, usually the remainder left by PauseService.
                m_timer.Start();
            }
            catch (System.Exception x)
            {
                Logger.LogError(this.ToString(), x.Message, true);
                if (x.InnerException != null)
                {
                    Logger.LogError(this.ToString(), x.InnerException.Message, true);
                }
            }
        }

		/// <summary>
		///  Stop the service from working
		/// </summary>
		public void StopService()
        {
            try
            {
                // Set as in PauseService, so a run already in progress does not restart the timer
                // when it completes.
                m_paused = true;
                m_timer.Stop();
            }
            catch (System.Exception x)
            {
                Logger.LogError(this.ToString(), x.Message, true);
                if (x.InnerException != null)
                {
                    Logger.LogError(this.ToString(), x.InnerException.Message, true);
                }
            }
        }
        #endregion

		#region IDisposable Members

		/// <summary>
		/// Stops the service, running or idle, and releases its timer
		/// </summary>
		public void Dispose()
		{
			//stop the service so it will not re run
			//after you have disposed, whether or not it is running
			this.StopService();
			m_timer.Dispose();
		}

		#endregion

		#region Members
		/// <summary>
		/// Set by pause and stop, and read when a run completes to decide whether to re-arm the
		/// timer.
		/// </summary>
		private bool m_paused = false;
        /// <summary>
        /// True from the start of a run until WorkComplete clears it. Ticks that see it true do
        /// nothing.
        /// </summary>
        private bool m_running = false;
        /// <summary>
        /// When the timer was last armed, either at start or when a run completed. PauseService
        /// uses it to work out the time remaining.
        /// </summary>
        private System.DateTime m_lastStarted;
        private System.Timers.Timer m_timer;
        /// <summary>
        /// Milliseconds from the end of one run to the start of the next.
        /// </summary>
        private int m_totalInterval = 10000; //done every 10 seconds
        private int m_ApiInterval = 60000; //done every 60 seconds
		#endregion
    }
}
