namespace VelroVia.API.Diagnostics
{
    using System.Diagnostics;

	/// <summary>
	/// StopWatch used for performance timing
	/// </summary>
	public class StopWatch
    {
        #region Constructor
        public StopWatch()
        {
            m_watch = new System.Diagnostics.Stopwatch();
            this.Reset();
        }
        #endregion

		#region Methods
		/// <summary>
		/// Start the stopwatch clock
		/// </summary>
		public void Start()
        {
            m_watch.Start();
        }


		/// <summary>
		/// Clock the time for a internal variable and return back
		/// the current value
		/// </summary>
		/// <returns></returns>
		public long Lap()
        {
            // Paused only while both readings are taken, so they agree. Lap time excludes nothing.
            m_watch.Stop();

            long lRunTime = m_watch.ElapsedMilliseconds;
            // Time since the previous lap or reset. For example, laps at 300 ms and 750 ms total
            // return 300 and then 450.
            lRunTime = lRunTime - m_accLapTime;
            m_accLapTime = m_watch.ElapsedMilliseconds;

            m_watch.Start();
            return lRunTime;
        }

        /// <summary>
        /// Returns the total since the last Reset, laps included, and leaves the lap mark as it is.
        /// </summary>
        public long Stop()
        {
            m_watch.Stop();
            return m_watch.ElapsedMilliseconds;
        }

		/// <summary>
		/// reset to start the clock again
		/// </summary>
		public void Reset()
        {
            m_watch.Reset();
            m_accLapTime = 0;
        }
        #endregion

		#region Members

		private Stopwatch m_watch;
        private long m_accLapTime = 0;

		#endregion
	}
}
