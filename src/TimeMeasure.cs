/*
 * Records its creation time and, when printed, gives the time elapsed since then as
 * hours:minutes:seconds:milliseconds.
 */
using System;

namespace ZenbeFen.Tracer
{
	public class TimeMeasure
	{
		private DateTime m_CreationTime;
		

		public TimeMeasure()
		{
			m_CreationTime = DateTime.Now;
		}

		public override String ToString()
		{
			TimeSpan span = DateTime.Now.Subtract(m_CreationTime);

			// Fields are not zero-padded and whole days are dropped, so 1.05 s prints as 0:0:1:50.
			return span.Hours.ToString() + ":" +
				span.Minutes.ToString() + ":" +
				span.Seconds.ToString() + ":" +
				span.Milliseconds.ToString();
		}
	}
}
