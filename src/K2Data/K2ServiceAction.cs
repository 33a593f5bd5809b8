using System;
using System.Timers;

namespace K2Data
{
	/// <summary>
	/// A timer that runs its handler once per Start: the handler restarts it when it should go on.
	/// </summary>
	public class K2ServiceAction
	{
		private readonly Timer m_Timer;
		private readonly double m_Interval;
		private readonly double? m_First;

		public K2ServiceAction(ElapsedEventHandler handler, double interval, double? first = null)
		{
			this.m_Interval = interval;
			this.m_First = first;
			this.m_Timer = new Timer(interval);
			this.m_Timer.AutoReset = false;
			// A subclass passes no handler and overrides OnElapsed instead.
			this.m_Timer.Elapsed += (handler ?? this.OnElapsed);
			this.NextRun = DateTime.MinValue;
		}

		public bool OnTick { get; set; }

		protected virtual void OnElapsed(object sender, ElapsedEventArgs e)
		{
		}

		public DateTime NextRun { get; private set; }

		/// <summary>
		/// Starts the timer with the first interval when asked and set, else with the interval.
		/// </summary>
		public void Start(bool first)
		{
			double dblInterval = (first == true && this.m_First.HasValue ? this.m_First.Value : this.m_Interval);
			this.m_Timer.Interval = dblInterval;
			this.NextRun = DateTime.Now.AddMilliseconds(dblInterval);
			this.m_Timer.Start();
		}

		/// <summary>
		/// Stops the timer; a handler calls Stop(true) to mark that its tick is working.
		/// </summary>
		public void Stop(bool tick)
		{
			this.m_Timer.Stop();
			if (tick == true)
			{
				this.OnTick = true;
			}
			this.NextRun = DateTime.MinValue;
		}
	}
}
