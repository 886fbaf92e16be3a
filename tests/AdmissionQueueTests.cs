using System;
using Xunit;

namespace DataExchange.Admissions.Tests
{
	public class AdmissionQueueTests
	{
		private static readonly DateTime Start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static AdmissionObject Admission(int seconds)
		{
			return new AdmissionObject("key" + seconds, DateTime.MaxValue, Start.AddSeconds(seconds));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void DequeuesOldestAndNewestLastUseTime(bool useSimpleQueueMode)
		{
			AdmissionQueue queue = new AdmissionQueue("q", useSimpleQueueMode, false);
			AdmissionObject[] admissions = new AdmissionObject[] { Admission(3), Admission(1), Admission(4), Admission(5), Admission(2) };
			foreach (AdmissionObject admission in admissions)
			{
				queue.Enqueue(admission);
			}
			Assert.Equal(5, queue.Count);
			Assert.True(queue.Contains(admissions[1]));

			Assert.Same(admissions[1], queue.DequeueFirst());
			Assert.Same(admissions[3], queue.DequeueLast());
			Assert.False(queue.Contains(admissions[1]));
			Assert.True(queue.Contains(admissions[0]));
			Assert.Equal(3, queue.Count);

			Assert.Same(admissions[4], queue.DequeueFirst());
			Assert.Same(admissions[2], queue.DequeueLast());
			Assert.Same(admissions[0], queue.DequeueFirst());
			Assert.Null(queue.DequeueFirst());
			Assert.Equal(0, queue.Count);
		}
	}
}
