/*
 * Tests that AdmissionQueue orders admissions by LastUseTime. In both queue modes, DequeueFirst
 * must return the admission used longest ago and DequeueLast the most recent. The queue must also
 * stay valid and correctly counted when admissions are disposed from any position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DataExchange.Admissions.Tests
{
	public class AdmissionQueueTests
	{
		private static readonly DateTime Start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Both the key and the LastUseTime come from seconds, with LastUseTime set to Start plus
		/// that many seconds, so seconds alone decide the order.
		/// </summary>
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

			// Enqueued as 3, 1, 4, 5, 2 seconds, the first out is 1 and the last out is 5; the
			// remaining 3, 4 and 2 then leave as 2, 4, 3.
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

		[Fact]
		public void StaysOrderedAndValidWhenAdmissionsLeaveFromAnyPlace()
		{
			AdmissionQueue queue = new AdmissionQueue("q", false, false);
			List<AdmissionObject> expected = new List<AdmissionObject>();
			// The fixed seed makes the 3000 steps reproducible. About six in ten steps enqueue,
			// one takes the first, one takes the last and two dispose a random admission.
			Random random = new Random(7);
			for (int step = 0; step < 3000; step++)
			{
				int operation = random.Next(10);
				if (operation < 6 || expected.Count == 0)
				{
					AdmissionObject admission = Admission(random.Next(100000));
					queue.Enqueue(admission);
					expected.Add(admission);
				}
				else if (operation == 6)
				{
					AdmissionObject admission = queue.DequeueFirst();
					Assert.Equal(expected.Min(a => a.LastUseTime), admission.LastUseTime);
					expected.Remove(admission);
				}
				else if (operation == 7)
				{
					AdmissionObject admission = queue.DequeueLast();
					Assert.Equal(expected.Max(a => a.LastUseTime), admission.LastUseTime);
					expected.Remove(admission);
				}
				else
				{
					AdmissionObject admission = expected[random.Next(expected.Count)];
					// The test expects disposing an admission to take it out of the queue, as the
					// Count check below shows.
					admission.Dispose();
					expected.Remove(admission);
				}
				Assert.True(queue.ValidateQueue(), "step " + step);
				Assert.Equal(expected.Count, queue.Count);
			}
		}
	}
}
