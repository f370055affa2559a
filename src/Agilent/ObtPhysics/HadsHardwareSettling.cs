using System;
using Agilent.Physics.Logging;
using Agilent.Physics.Timing;

namespace Agilent.ObtPhysics
{
	///==========================================================
	/// <summary>
	/// This class is designed to be a common interface for measurements to use
    /// when slow acting hardware needs to have a settling time before data is captured.
	/// </summary> 
	///==========================================================
	public class HadsHardwareSettling
	{
        #region Static variables. 
			/// <summary>
			/// There is one shared instance, created by the static constructor, so every
			/// measurement queues against the same expiration times.
			/// </summary>
			static private HadsHardwareSettling m_Instance;
        #endregion

		#region Non-static variables.
            // Flag whether a new settling-time was applied.
                private bool m_SettlePending;

            // the max time of the settling time parameters - in counts.
                private uint m_MaxSettleTimeCounts;

            // the setting time of VBW - in counts.
			    private uint m_VbwSettlingTimeCounts;
			    /// <summary>
			    /// Seconds are kept beside the counts so the getter returns the value as set, not
			    /// one rounded through counts.
			    /// </summary>
			    private double m_VbwSettlingTimeSec;

            // The next three represent the measurement's need for RBW to settle before useful data can be captured.
            //   This is the time when the LO software clock is set to.  It's needed because data captured from HW too
            //   early, before settling, will not be an accurate measurement.  Then this measurement cannot accurately
            //   be compared (used in graphs) to the STATE file expected values for this measurement, and caused confusion
            //   among such groups as PIC.
            //   I'm calling it RBW because it's based on information coming from resource manager for RBW. It's possible
            //   this whole concept would be better tied to our HW frequency settling-time concept.
            //   I've tried naming it a few other things, like OscillatorSettlingTime, but I'm open to that changing.
            private uint m_RbwSettlingTimeCounts;

            // This following time is not directly set, but is determined
            // when RBW and frequency are set.
            private double m_RbwSettlingTimeSec;
            // Hang onto the expiration time for the RBW settling-time.
            //   - in counts.
                private ulong m_SettlingExpirationTimeCounts;

            // track the expiration time for all other updates than RBW.  This is in real past time.
            //   - in counts.
                private ulong m_NonRbwExpirationTimeCounts;
        #endregion
			 
        #region Static methods.
            // Class constructor
                 static HadsHardwareSettling() { m_Instance = new HadsHardwareSettling(); }
        #endregion 
        
        #region Constructor, Destructor, Dispose.
            
            // construct is private - the only allowed instrument is m_Instance.
		    private HadsHardwareSettling() 
			{
                this.m_RbwSettlingTimeCounts = 0;
                this.m_VbwSettlingTimeCounts = 0;
				this.m_MaxSettleTimeCounts   = 0;
			    this.m_SettlingExpirationTimeCounts = 0;
                m_NonRbwExpirationTimeCounts = 0;
	
				// The cap is sixty seconds of time-base counts, and it overrides the zero set
				// above. Both waits clip their result to it.
				this.m_MaxSettleTimeCounts   = (UInt32) (TimeBase.TimeBaseFreq * 60);
			}
        #endregion
 		 
        #region Properties.
			///========================================================
            ///	<summary> Returns the sole instance for this class.
			///  On exit: ()
            /// </summary>
            ///========================================================
			static public HadsHardwareSettling Instance
			{
				get { return m_Instance; }
			}


            ///========================================================
			///	<summary> Store the settling time for RBW in seconds.
			///  On exit: (m_RbwSettlingTimeSec).
            /// </summary>
            ///========================================================
            public double RBWSettlingTimeSec
            {
                get { return m_RbwSettlingTimeSec; }
                set 
                { 
                    double frequency = TimeBase.TimeBaseFreq;
                    m_RbwSettlingTimeSec = value;
                    // Seconds become counts by multiplying by the time-base frequency, with the
                    // fraction truncated. For example, 0.0025 s at 10 MHz is 25000 counts. Unlike
                    // VBW, setting this recomputes the combined expiration with RBW included.
                    m_RbwSettlingTimeCounts = (uint)(value * frequency);
              
                    // re-calculate cumulative expiration time.
                    this.RecalculateSettlingExpirationTimeCounts(true);
                }
            }


            ///========================================================
			///	<summary> Store the settling time for VBW in seconds.
			///  On exit: (m_VbwSettlingTimeSec).
            /// </summary>
            ///========================================================
			public double VBWSettlingTimeSec
			{
				get { return m_VbwSettlingTimeSec; }
				set 
				{ 
					double frequency = TimeBase.TimeBaseFreq;
					m_VbwSettlingTimeSec = value;
					// VBW is not folded into any absolute expiration. It is added as a plain
					// duration at each wait, on top of whatever remains.
					m_VbwSettlingTimeCounts = (UInt32) (value * frequency);
				}
			}
        #endregion

        #region Public methods.
            ///========================================================
			///	<summary> Queues up a new settling time.
			///			  Keeps the max of previous setting time and the 
            ///            current.
            ///  On exit: ().
            /// </summary>
            ///========================================================
            public void QueueSettlingTimemSec(uint settlingTime)
			{
                // Milliseconds become microseconds, so 5 ms is queued as 5000 µs.
                this.QueueSettlingTimeuSec(settlingTime * 1000);
			}


            ///========================================================
			///	<summary> Queues up a new settling time.
			///			  Keeps the max of previous setting time and the 
            ///            current.
            ///  On exit: ().
            /// </summary>
            ///========================================================
            public void QueueSettlingTimeuSec(uint settlingTime)
			{
                // The lock guards the non-RBW expiration and the pending flag against the same
                // update in the recalculation.
                System.Threading.Monitor.Enter( this );
                        ulong currentTimeCounts;
                            
						// calculate the absolute expiration time in counts
                            currentTimeCounts = this.CalculateAbsoluteCountsFromuS(settlingTime);

                        // Only update this if the new currentTime is greater than prior time.
                            if (currentTimeCounts > m_NonRbwExpirationTimeCounts)
                            {
                                // Keep the latest expiration, so a shorter request queued later
                                // never cuts short a longer one still running.
                                m_NonRbwExpirationTimeCounts = currentTimeCounts;
                            }

                        // Record that we have set the frequency.
                            m_SettlePending = true;
                System.Threading.Monitor.Exit( this );
			}


            ///========================================================
			///	<summary> Waits until hardware has settled towards expected value.
            ///  On exit: ().
            /// </summary>
            ///========================================================
			public void WaitForSettling(bool isVbwActive)
			{
                // With no RBW flag given, RBW settling is included.
                WaitForSettling(isVbwActive, true);
			}


            ///========================================================
			///	<summary> Waits until hardware has settled towards expected value, or until the required RBW filter
            ///            was not used and updated for this value.
            ///  On exit: ().
            /// </summary>
            ///========================================================
			public void WaitForSettling(bool isVbwActive, bool isRbwActive)
			{
                // The wait is the remaining RBW/queued time plus VBW time when VBW is active,
                // clipped to the maximum.
                UInt64 waitTimeCounts = 0;

                // calculate the new RBW expiration time.
                    RecalculateSettlingExpirationTimeCounts(isRbwActive);

                // If there is a setting pending, then to wait, obtain the difference between the current time and 
                // the expiration time.
                if (m_SettlePending)
                {
                    // Get the current time	  
                        ulong curTime = CalculateAbsoluteCountsFromuS(0);

                    // the times can get bumped in the unmanaged code.
                    if (m_SettlingExpirationTimeCounts > curTime)
                    {
                        // Subtract only when the expiration lies ahead; an unsigned difference
                        // would otherwise wrap to a huge wait.
                        waitTimeCounts = m_SettlingExpirationTimeCounts - curTime;                        
                    }
                }

                // Add in other settling time requirements.
                // Make sure to double-check this against HadsHardwareServer::WaitForSettling!
				if (isVbwActive)
					waitTimeCounts += this.m_VbwSettlingTimeCounts;
                
                // Make sure this value is not larger then the maxi values.
					if (waitTimeCounts > m_MaxSettleTimeCounts)
						waitTimeCounts = m_MaxSettleTimeCounts;

                // Wait the number of seconds it takes to reach the waitTimeCounts.
                    SystemTimer.Tarry((waitTimeCounts * 1.0) / TimeBase.TimeBaseFreq);

                // Clean-up state for the next wait.
				    m_SettlingExpirationTimeCounts = 0;
                    // The non-RBW expiration is kept, because it is absolute and simply falls into
                    // the past. Only the combined expiration and the pending flag are reset.
                    m_SettlePending = false;
			}

            ///========================================================
			///	<summary> Returns the current accumulated settling time in seconds.
            ///  On exit: (currentSettlingTime).
            /// </summary>
            ///========================================================
			public double CurrentSettlingTimeSec(bool isVbwActive)
			{
                // With no RBW flag given, RBW settling is included, matching WaitForSettling.
                return CurrentSettlingTimeSec(isVbwActive, true);
			}

            ///========================================================
			///	<summary> Returns the current accumulated settling time in seconds.
            ///  On exit: (currentSettlingTime).
            /// </summary>
            ///========================================================
			public double CurrentSettlingTimeSec(bool isVbwActive, bool isRbwActive)
			{
                // This is signed so that the negative check below can catch an expiration that has
                // already passed.
                long waitTimeCounts = 0;

                // recalculate the latest expiration time.
                    RecalculateSettlingExpirationTimeCounts(isRbwActive);

                // If there is a setting pending, then to wait, obtain the difference between the current time and 
                // the expiration time.
                if (m_SettlePending)
                {
                    ulong curTime;

                    // Get the current time	
                        curTime = CalculateAbsoluteCountsFromuS( 0 );

                    // The unsigned difference wraps when the expiration is behind the current
                    // time. Cast to long, a small wrap reads as negative and is clamped to zero.
                    // For example, expiration 100 and now 150 give -50, which becomes 0.
                    waitTimeCounts = (long)( m_SettlingExpirationTimeCounts - curTime );
                    if (waitTimeCounts < 0)
                        waitTimeCounts = 0;
                }

                // Wait for other settling hardware to settle before acquiring data.
                if (isVbwActive)
					waitTimeCounts += this.m_VbwSettlingTimeCounts;
                
                // This uses the same cap as WaitForSettling, so the reported time matches what a
                // wait would take.
                if (waitTimeCounts > m_MaxSettleTimeCounts)
					waitTimeCounts = m_MaxSettleTimeCounts;

                return ConvertCountToSec((ulong)waitTimeCounts);
			}
        #endregion
        
        #region Private methods.
            ///========================================================
			///	<summary> Recalculates the expiration time.  Originally
            ///            placed because for RBW filters, there
            ///            is a time delay that must be added to the
            ///            other ones (LO, etc).
            ///  On exit: ().
            /// </summary>
            ///========================================================
            private void RecalculateSettlingExpirationTimeCounts(bool isRbwActive)
			{
    			System.Threading.Monitor.Enter( this );	

                    ulong curAbsoluteTimeCounts;

                    // calculate the absolute expiration time in counts
                        curAbsoluteTimeCounts = this.CalculateAbsoluteCountsFromuS( 0 );

                        // Only update this if the new currentTime is greater than prior time.
                        if (curAbsoluteTimeCounts > m_NonRbwExpirationTimeCounts)
                        {
                            // This raises the non-RBW expiration to "now" when it is already past.
                            // RBW settling therefore runs from the later of now and the latest
                            // queued expiration, and never from a moment already gone.
                            m_NonRbwExpirationTimeCounts = curAbsoluteTimeCounts;
                        }

                    // Set the current settling expiration time with a copy of the non-RBW time.
                        m_SettlingExpirationTimeCounts = m_NonRbwExpirationTimeCounts;

                    // based on if the last set frquency is active, add in the RBW settling time
                        if( isRbwActive)
                            m_SettlingExpirationTimeCounts += this.m_RbwSettlingTimeCounts;

                    // indicate that a setting needs to be accounted for.
                        m_SettlePending = true;
                
                System.Threading.Monitor.Exit( this );	
			}

            ///========================================================
			///	<summary> Calculates the absolute max expiration
            ///            that the fastest hardware needs to be idle.
            ///  On exit: ().
            /// </summary>
            ///========================================================
            private UInt64 CalculateAbsoluteCountsFromuS( UInt32 extraMicroSeconds )
			{
                Int64 frequency;
                UInt32 extraUsInCounts;
                Int64 curTime;
            
                curTime = TimeBase.TimeBaseCount;
                
                // compute extra count
               frequency = TimeBase.TimeBaseFreq;
               // Microseconds become counts as frequency × µs × 1e-6, truncated. For example, 250
               // µs at 10 MHz is 2500 counts.
               extraUsInCounts = (UInt32)(frequency * (double)extraMicroSeconds * 1e-6); 
                             
               // The result is an absolute time-base count, so it compares directly with the
               // stored expirations. Passing 0 gives the current time.
               return ( (UInt64) curTime + extraUsInCounts );
			}

			///========================================================
			///	<summary> Converts a count to seconds.
			///  On exit: (ret).
			/// </summary>
			///========================================================
			private double ConvertCountToSec(UInt64 count)
			{
                Int64 frequency = TimeBase.TimeBaseFreq;
				// Counts become seconds by dividing by the time-base frequency. For example, 2500
				// counts at 10 MHz is 0.00025 s.
				return (count * 1.0) / (frequency * 1.0);
			}
        #endregion
	}
}
