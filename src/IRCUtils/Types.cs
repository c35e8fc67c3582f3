using System;
using System.Collections.Generic;

namespace IRCUtils
{
	// One entry of a ban/exception/invite/quiet list
	public class BanDescription
	{
		public string Mask;
		public string ByWhom;
		public DateTime Date;	// UTC, DateTime.MinValue when unknown
	}

	// Counts failed events; too many within a short time means the connection should be dropped
	public class ServerErrorHelper
	{
		private const int MaxErrors = 10;
		private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

		private Queue<DateTime> m_errors = new Queue<DateTime>();

		private void expire(DateTime now)
		{
			while (m_errors.Count > 0 && now - m_errors.Peek() > Window)
				m_errors.Dequeue();
		}

		public void OnError()
		{
			DateTime now = DateTime.UtcNow;
			m_errors.Enqueue(now);
			expire(now);
		}

		public bool ShouldAbort
		{
			get
			{
				expire(DateTime.UtcNow);
				return m_errors.Count >= MaxErrors;
			}
		}
	}

	// Progress and speed bookkeeping of a DCC transfer
	public class TransferSpeedEstimator
	{
		private static readonly TimeSpan Window = TimeSpan.FromSeconds(8);

		// (time, bytes done) samples of the last few seconds
		private LinkedList<KeyValuePair<DateTime, ulong>> m_samples = new LinkedList<KeyValuePair<DateTime, ulong>>();
		private ulong m_bytesDone;

		public ulong BytesDone
		{
			get { return m_bytesDone; }
		}

		public void Reset()
		{
			m_samples.Clear();
			m_bytesDone = 0;
		}

		// bytesDone: bytes moved in this run, resume offset not included
		public void OnProgress(ulong bytesDone)
		{
			DateTime now = DateTime.UtcNow;
			m_bytesDone = bytesDone;
			m_samples.AddLast(new KeyValuePair<DateTime, ulong>(now, bytesDone));
			// keep the window spanning at least Window
			while (m_samples.Count > 2 && now - m_samples.First.Next.Value.Key >= Window)
				m_samples.RemoveFirst();
		}

		// Bytes per second over the sample window, 0 while unknown
		private double rate()
		{
			if (m_samples.Count < 2)
				return 0;
			var first = m_samples.First.Value;
			var last = m_samples.Last.Value;
			double seconds = (last.Key - first.Key).TotalSeconds;
			if (seconds <= 0 || last.Value < first.Value)
				return 0;
			return (last.Value - first.Value) / seconds;
		}

		// 0..100, uint.MaxValue when the size is unknown
		public uint PercentDone(ulong fileSize, ulong resumeOffset)
		{
			if (fileSize == 0 || fileSize == ulong.MaxValue)
				return uint.MaxValue;
			double position = (double)resumeOffset + m_bytesDone;
			return (uint)Math.Min(100.0, position * 100.0 / fileSize);
		}

		// fileSize == ulong.MaxValue: size unknown
		public string FormatReport(ulong fileSize, ulong resumeOffset)
		{
			ulong position = resumeOffset + m_bytesDone;
			bool sizeKnown = fileSize != 0 && fileSize != ulong.MaxValue;
			double speed = rate();

			string report = formatSize(position);
			if (sizeKnown)
				report += " of " + formatSize(fileSize) + " (" + PercentDone(fileSize, resumeOffset) + "%)";
			if (speed > 0)
			{
				report += ", " + formatSize(speed) + "/s";
				double eta = sizeKnown && fileSize > position ? (fileSize - position) / speed : 0;
				if (eta > 0 && eta < TimeSpan.FromDays(365).TotalSeconds)
					report += ", " + formatTime(TimeSpan.FromSeconds(eta)) + " left";
			}
			return report;
		}

		public static string FormatFinishedMessage(ulong bytesTransferred, TimeSpan elapsed)
		{
			string message = "Transfer complete: " + formatSize(bytesTransferred) + " in " + formatTime(elapsed);
			if (elapsed.TotalSeconds > 0)
				message += " (" + formatSize(bytesTransferred / elapsed.TotalSeconds) + "/s)";
			return message;
		}

		// Byte count in 1024-based units
		private static string formatSize(double bytes)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			int unit = 0;
			while (bytes >= 1024 && unit < units.Length - 1)
			{
				bytes /= 1024;
				unit++;
			}
			return bytes.ToString(unit == 0 ? "0" : "0.0") + " " + units[unit];
		}

		// h:mm:ss, or m:ss below one hour
		private static string formatTime(TimeSpan time)
		{
			if (time.TotalHours >= 1)
				return string.Format("{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
			return string.Format("{0}:{1:00}", time.Minutes, time.Seconds);
		}
	}
}
