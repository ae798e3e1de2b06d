/*
 * Times a named sequence of steps with a Stopwatch that starts on construction. AddStep closes the
 * previous step and opens a new one, so steps are contiguous. Completed stops the watch and closes
 * the last step. Report and ToString format aligned step times plus a total, and GetMeasurements
 * returns only the steps that have been closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Garvotia.MelraVia.BuildControl
{
	public class TimeMeasurement
	{
		// Note: according to MSDN documentation Stopwatch.Frequency is constant - it is guaranteed
		// not to change as long as the OS is not changed. Therefore it should be safe to store it
		// in a static member:
		// See http://msdn.microsoft.com/en-us/library/system.diagnostics.stopwatch.frequency.aspx
		private static readonly double s_milliSecondsPerTick = 1000.0 / Stopwatch.Frequency;

		public enum TimeMeasurementUnit
		{
			Milliseconds,
			Seconds
		}

		private readonly string                 m_name;
		private readonly Stopwatch              m_stopWatch;
		private readonly List<TimeEntry>        m_entries;

		public double ElapsedMilliseconds
		{
			get
			{
				// Note: In general it is better to use Elapsed instead of ElapsedTicks or ElapsedMilliseconds,
				// because of hardware issues. See MSDN documentation for Stopwatch class:
				// See http://msdn.microsoft.com/en-us/library/system.diagnostics.stopwatch.aspx
				return m_stopWatch.ElapsedTicks * s_milliSecondsPerTick;
			}
		}

		public TimeMeasurement(string name)
		{
			m_name = name;
			m_entries = new List<TimeEntry>();
			m_stopWatch = new Stopwatch();
			m_stopWatch.Start();
			TimeUnit = TimeMeasurementUnit.Milliseconds;
		}

		/// <summary>
		/// A step's end time is the start time of the next step, so there are no gaps between
		/// steps.
		/// </summary>
		public void AddStep(string stepTitle)
		{
			if (m_entries.Count > 0)
			{
				var prev = m_entries[m_entries.Count - 1];
				prev.EndMsec = ElapsedMilliseconds;
			}

			var entry = new TimeEntry();
			entry.Title = stepTitle;
			entry.StartMsec = ElapsedMilliseconds;
			m_entries.Add(entry);
		}

		public void Completed()
		{
			// After this call ElapsedMilliseconds is frozen, so the total shown by Report no
			// longer grows.
			m_stopWatch.Stop();
			if (m_entries.Count > 0)
			{
				var prev = m_entries[m_entries.Count - 1];
				prev.EndMsec = ElapsedMilliseconds;
			}
		}

		public TimeMeasurementUnit TimeUnit { get; set; }

		public void Report(StringBuilder sb)
		{
			if (sb == null) throw new ArgumentNullException("sb");

			sb.AppendFormat("Time Measurement: {0}\n", m_name);
			int maxTitleLen = 0;
			if (m_entries.Count > 0)
			{
				// The longest title sets the padding used to right-align all titles. A null title
				// counts as length 0.
				maxTitleLen = m_entries.Max(x => x.Title == null ? 0 : x.Title.Length);
			}

			string unitStr = "ms";
			double totalTime = ElapsedMilliseconds;
			if (TimeUnit == TimeMeasurementUnit.Seconds)
			{
				unitStr = "s";
				totalTime /= 1000.0;
			}

			foreach (var m in m_entries)
			{
				int missing = maxTitleLen - (m.Title == null ? 0 : m.Title.Length);
				string space = new string(' ', missing);
				// Each step's time is right-aligned in eight characters with two decimals, in the
				// selected unit.
				sb.AppendFormat("    {0}{1} {2,8:f2} {3}\n", space, m.Title, m.GetElapsed(TimeUnit), unitStr);
			}

			// Precision follows the total in the chosen unit: below 100 it gets three decimals,
			// from 100 it gets two, and from 1000 it uses N1 with group separators, so 1234.56
			// becomes "1,234.6" under a culture that uses commas.
			string round = "F3";
			if (totalTime >= 1000) round = "N1";
			else if (totalTime >= 100) round = "F2";

			sb.AppendFormat("Total: {0} {1}\n", totalTime.ToString(round), unitStr);
		}


		public class TimeMeasurementStep
		{
			public string Title { get; set; }
			public double Length { get; set; }
		}

		private class TimeEntry
		{
			public string Title { get; set; }
			public double StartMsec { get; set; }
			public double EndMsec { get; set; }

			public double GetElapsed(TimeMeasurementUnit timeUnit)
			{
				if (timeUnit == TimeMeasurementUnit.Seconds)
					return (EndMsec - StartMsec)/1000.0;
				else
					return (EndMsec - StartMsec);
			}

			/// <summary>
			/// An open entry keeps the default EndMsec of 0, so it counts as incomplete once its
			/// start is above 0.
			/// </summary>
			public bool IsCompleted => EndMsec >= StartMsec;

			public TimeMeasurementStep ToStep(TimeMeasurementUnit timeUnit)
			{
				return new TimeMeasurementStep { Title = Title, Length = GetElapsed(timeUnit)};
			}
		}

		/// <summary>
		/// Returns only closed steps, converted to the current TimeUnit, as a new array.
		/// </summary>
		public IList<TimeMeasurementStep> GetMeasurements()
		{
			return m_entries.Where(e => e.IsCompleted).Select(e => e.ToStep(this.TimeUnit)).ToArray();
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			Report(sb);
			return sb.ToString();
		}
	}
}
