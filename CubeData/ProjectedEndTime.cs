/*
 * Smooths a countdown when the server reports a new end time: rather than jumping, the shown end
 * time slides linearly from the previous projection to the new one over adjustBySeconds.
 * UpdateEndTimeFromServer records both end times and when each applies, and Update, called
 * repeatedly, recomputes the remaining time exposed through Days, Hours, Minutes and Seconds.
 */
using UnityEngine;
using System;

namespace CubeData {
    public class ProjectedEndTime {
        /// <summary>
        /// Null until a server end time arrives; Display reports whether it has a value.
        /// </summary>
        private TimeSpan? m_remaining = null;
	    private bool m_overrideToZero = false;
	
	    DateTime m_oldEndTime = DateTime.MinValue;
	    DateTime m_oldEndTimeEvent = DateTime.MinValue;
	    DateTime m_newEndTime = DateTime.MinValue;
	    DateTime m_newEndTimeEvent = DateTime.MinValue;
	
        public ProjectedEndTime()
        {
        }
	
	    public void OverrideToZero()
	    {
		    m_overrideToZero  = true;
	    }
	
	    public bool Display {
		    get { return m_remaining.HasValue; }
	    }
	
	    /// <summary>
	    /// Days is whole TotalDays, while Hours, Minutes and Seconds are the parts below a day,
	    /// e.g. 1 day 3 h 5 min 9 s.
	    /// </summary>
	    public UInt32 Days					{ get { return m_remaining == null ? 0 : (uint) m_remaining.Value.TotalDays; } }
	    public UInt32 Hours					{ get { return m_remaining == null ? 0 : (uint) m_remaining.Value.Hours; } }
	    public UInt32 Minutes				{ get { return m_remaining == null ? 0 : (uint) m_remaining.Value.Minutes; } }
	    public UInt32 Seconds				{ get { return m_remaining == null ? 0 : (uint) m_remaining.Value.Seconds; } }
	
	    /// <summary>
	    /// Snaps to the latest server end time by sending it again with no blending window.
	    /// </summary>
	    internal void JumpToActualProjection()
	    {
		    this.UpdateEndTimeFromServer (m_newEndTime, 0);
	    }
	    internal void UpdateEndTimeFromServer(DateTime endTime, uint adjustBySeconds)
	    {
		    DateTime now = DateTime.UtcNow;
		
		    m_oldEndTime = this.GetAdjustedEndTime(now);
		    m_oldEndTimeEvent = now;
		
		    m_newEndTime = endTime;
		    m_newEndTimeEvent = now + TimeSpan.FromSeconds (adjustBySeconds);
		
		    // On the first call the adjusted time is MinValue, so the new end time is taken
		    // directly without blending.
		    if (m_oldEndTime == DateTime.MinValue) {
			    m_oldEndTime = m_newEndTime;
		    }
	    }
	
	    private DateTime GetAdjustedEndTime(DateTime currentTime)
	    {
		    if (m_overrideToZero) {
			    return currentTime;
		    }
		
		    if (currentTime >= m_newEndTimeEvent) {
			    return m_newEndTime;
		    }
		
		    if (currentTime <= m_oldEndTimeEvent) {
			    return m_oldEndTime;
		    }
		
		    double interval = m_newEndTime.Subtract(m_oldEndTime).TotalSeconds;
		    double intervalEvent = m_newEndTimeEvent.Subtract(m_oldEndTimeEvent).TotalSeconds;
	
		    double currentTimeDelta = currentTime.Subtract (m_oldEndTimeEvent).TotalSeconds;
		
		    // Example: old end E, new end E+60s and a 30-second window; 15 seconds in gives E +
		    // 60*15/30 = E+30s.
		    return m_oldEndTime.Add (TimeSpan.FromSeconds (interval * currentTimeDelta / intervalEvent));
	    }
	
        internal void Update()
        {
		    if (m_newEndTime == DateTime.MinValue) {
                m_remaining = null;
                return;
		    }
		
		    DateTime now = DateTime.UtcNow;
		
		    DateTime endTime = this.GetAdjustedEndTime (now);
		
		    TimeSpan remaining = endTime.Subtract (now);
		    // Remaining time is clamped at zero once the end has passed.
		    if (remaining.TotalMilliseconds < 0) {
			    remaining = TimeSpan.FromSeconds (0);
		    }
		
		    m_remaining = remaining;
        }
    }
}
