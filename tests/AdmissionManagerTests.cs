/*
 * Exercises the shared AdmissionManager.Current through Caller, which runs each RequestAdmission
 * on a pool thread so a test can hold several requests open at once. Caller counts calls to the
 * period delegate to learn when a request is queued and whether it was admitted without waiting.
 * Every wait is bounded by Patience. Since the manager is shared, tests use their own admission
 * types or connection names and stop every admission they got, so no counts are left for later
 * tests.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DataExchange.Interfaces;
using DataExchange.Types;
using Xunit;

namespace DataExchange.Admissions.Tests
{
	/// <summary>
	/// One caller's DataDescription asking AdmissionManager.Current for admission on its own thread
	/// </summary>
	internal class Caller
	{
		/// <summary>
		/// Upper bound on every wait in Caller; a request that neither queues nor finishes within
		/// it fails the assertion rather than hanging the run.
		/// </summary>
		private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
		private readonly IAdmissionManager manager = AdmissionManager.Current;
		private readonly string admissionType;
		private readonly DataDescription job = new DataDescription();
		private readonly ManualResetEventSlim queued = new ManualResetEventSlim(false);
		private int periodCalls;

		public Caller(string admissionType, string taskInfo, string providerInfo = null, string dataInfo = null)
		{
			this.admissionType = admissionType;
			job.TaskInfo = taskInfo;
			job.ProviderInfo = providerInfo;
			job.DataInfo = dataInfo;
		}

		public static Caller Writer(string connection, int session)
		{
			return new Caller("DBWriterDataProvider", "TaskSessionID=" + session, "ConnectionNameTarget=" + connection);
		}

		// RequestAdmission asks for the period a second time once the request is queued,
		// and a third time only when it has to wait
		public bool AdmittedAtOnce
		{
			get { return periodCalls == 2; }
		}

		public TimeSpan Period
		{
			get { return manager.GetAdmissionPeriod(admissionType, job); }
		}

		/// <summary>
		/// Starts the request and returns once it is queued
		/// </summary>
		public Task<bool> Ask(double seconds)
		{
			// The delegate returns the same period on each call and sets queued on its second
			// call, the point the comment above AdmittedAtOnce names as queued.
			Task<bool> result = Task.Run(delegate
			{
				return manager.RequestAdmission(admissionType, job, delegate(string type, object admissionObject)
				{
					if (Interlocked.Increment(ref periodCalls) == 2)
					{
						queued.Set();
					}
					return TimeSpan.FromSeconds(seconds);
				});
			});
			// Passes as soon as queued is set; only when Patience runs out without it does it
			// accept a request that has already finished.
			Assert.True(queued.Wait(Patience) || result.Wait(0));
			return result;
		}

		public bool Request(double seconds)
		{
			return Admitted(Ask(seconds));
		}

		public static bool Admitted(Task<bool> request)
		{
			Assert.True(request.Wait(Patience));
			return request.Result;
		}

		public void Stop()
		{
			manager.StopAdmission(admissionType, job);
		}
	}

	public class AdmissionManagerTests
	{
		[Fact]
		public void RequestWithinLimitsIsAdmittedAtOnceAndTellsItsPeriod()
		{
			Caller job = new Caller("ClientTransportAccess", "TaskSessionID=1");
			Caller other = new Caller("ClientTransportAccess", "TaskSessionID=2");

			Assert.True(job.Request(20));
			Assert.True(job.AdmittedAtOnce);
			Assert.InRange(job.Period, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(20));
			Assert.Equal(TimeSpan.Zero, other.Period);

			job.Stop();
			Assert.Equal(TimeSpan.Zero, job.Period);
		}

		[Fact]
		public void RequestOverLimitsWaitsForStopAndOldestGoesFirst()
		{
			// All three write to connection "Waiting", where the test expects one admission at a
			// time, so the second and third requests queue behind the first.
			Caller running = Caller.Writer("Waiting", 1);
			Caller older = Caller.Writer("Waiting", 2);
			Caller newer = Caller.Writer("Waiting", 3);

			Assert.True(running.Request(30));
			Task<bool> olderRequest = older.Ask(30);
			Task<bool> newerRequest = newer.Ask(30);
			Assert.False(olderRequest.IsCompleted);

			running.Stop();
			Assert.True(Caller.Admitted(olderRequest));
			// Stopping running admits only the request that queued first; newer still reports no
			// period.
			Assert.Equal(TimeSpan.Zero, newer.Period);

			older.Stop();
			Assert.True(Caller.Admitted(newerRequest));
			newer.Stop();
		}

		[Fact]
		public void WaitingRequestGetsFalseWhenItsPeriodRunsOut()
		{
			Caller running = Caller.Writer("Timeout", 1);
			Caller late = Caller.Writer("Timeout", 2);

			Assert.True(running.Request(30));
			// With a one-second period and the connection held, the request returns false and
			// leaves no admission behind for late.
			Assert.False(late.Request(1));
			Assert.Equal(TimeSpan.Zero, late.Period);
			running.Stop();
		}

		[Fact]
		public void DataProvidersAreCountedPerConnectionUnderTheirBaseTypeLimits()
		{
			// The assertions show one admitted reader per connection name and readers and writers
			// counted apart. An empty ConnectionNameSource is counted with Connection_Default when
			// both carry SourceDataProviderID=7. A reader with no ProviderInfo and another
			// provider ID is admitted at once.
			Caller readerA = new Caller("DBReaderDataProvider", "TaskSessionID=1", "ConnectionNameSource=A");
			Caller secondReaderA = new Caller("DBReaderDataProvider", "TaskSessionID=2", "ConnectionNameSource=A");
			Caller readerB = new Caller("DBReaderDataProvider", "TaskSessionID=3", "ConnectionNameSource=B");
			Caller writerA = new Caller("DBWriterDataProvider", "TaskSessionID=4", "ConnectionNameTarget=A");
			Caller defaultReader = new Caller("DBReaderDataProvider", "TaskSessionID=5", "ConnectionNameSource=Connection_Default", "SourceDataProviderID=7");
			Caller emptyReader = new Caller("DBReaderDataProvider", "TaskSessionID=6", "ConnectionNameSource=", "SourceDataProviderID=7");
			Caller otherProviderReader = new Caller("DBReaderDataProvider", "TaskSessionID=7", null, "SourceDataProviderID=8");

			Assert.True(readerA.Request(30));
			// Given one second, the second reader on A times out and holds no admission, so it is
			// left out of the Stop loop below, as is emptyReader.
			Assert.False(secondReaderA.Request(1));
			Assert.True(readerB.Request(30));
			Assert.True(readerB.AdmittedAtOnce);
			Assert.True(writerA.Request(30));
			Assert.True(writerA.AdmittedAtOnce);

			Assert.True(defaultReader.Request(30));
			Assert.False(emptyReader.Request(1));
			Assert.True(otherProviderReader.Request(30));
			Assert.True(otherProviderReader.AdmittedAtOnce);

			foreach (Caller caller in new Caller[] { readerA, readerB, writerA, defaultReader, otherProviderReader })
			{
				caller.Stop();
			}
		}

		[Fact]
		public void RepeatableTaskAdmittedLongerAgoGoesFirst()
		{
			// All writers here target connection "Repeatable"; taskA is admitted and stopped
			// before taskB, so taskA was admitted longer ago, and blocker then holds the
			// connection.
			Caller blocker = Caller.Writer("Repeatable", 0);
			Caller taskA = new Caller("DBWriterDataProvider", "TaskID=A;TaskSessionID=1", "ConnectionNameTarget=Repeatable");
			Caller taskB = new Caller("DBWriterDataProvider", "TaskID=B;TaskSessionID=2", "ConnectionNameTarget=Repeatable");

			Assert.True(taskA.Request(30));
			taskA.Stop();
			Assert.True(taskB.Request(30));
			taskB.Stop();
			Assert.True(blocker.Request(30));

			// Fresh Callers are needed because the earlier ones already counted two period calls,
			// so Ask would not wait for queuing; B queues before A.
			taskB = new Caller("DBWriterDataProvider", "TaskID=B;TaskSessionID=2", "ConnectionNameTarget=Repeatable");
			taskA = new Caller("DBWriterDataProvider", "TaskID=A;TaskSessionID=1", "ConnectionNameTarget=Repeatable");
			Task<bool> requestB = taskB.Ask(30);
			Task<bool> requestA = taskA.Ask(30);

			blocker.Stop();
			// A goes first although it queued after B, because its task was admitted longer ago.
			Assert.True(Caller.Admitted(requestA));
			Assert.Equal(TimeSpan.Zero, taskB.Period);

			taskA.Stop();
			Assert.True(Caller.Admitted(requestB));
			taskB.Stop();
		}

		[Fact]
		public void OneMoreIsAdmittedOverLimitsWhenNothingStartedForThePeriod()
		{
			Caller running = new Caller("ServerTransportAccess", "TaskSessionID=1");
			Caller next = new Caller("ServerTransportAccess", "TaskSessionID=2");

			Assert.True(running.Request(30));
			// Over limits, next is still admitted within its 15 seconds while running keeps its
			// admission.
			Assert.True(next.Request(15));
			Assert.NotEqual(TimeSpan.Zero, running.Period);

			running.Stop();
			next.Stop();
		}

		[Fact]
		public void TimerDropsExpiredAdmissionsAndStartsWaitingOnes()
		{
			Caller expiring = Caller.Writer("Timer", 1);
			Caller waiting = Caller.Writer("Timer", 2);

			// expiring is given one second; waiting gets in within 15 seconds once the expired
			// admission is dropped, after which expiring reports no period.
			Assert.True(expiring.Request(1));
			Assert.True(waiting.Request(15));
			Assert.Equal(TimeSpan.Zero, expiring.Period);
			waiting.Stop();
		}

		[Fact]
		public void TimedOutRequestLeavesTheWaitingQueue()
		{
			Caller[] running = new Caller[5];
			for (int i = 0; i < running.Length; i++)
			{
				running[i] = new Caller("ServerTransportingJob", "TaskSessionID=" + i);
				Assert.True(running[i].Request(30));
			}
			Caller timedOut = new Caller("ServerTransportingJob", "TaskSessionID=5");
			Caller next = new Caller("ServerTransportingJob", "TaskSessionID=6");

			Assert.False(timedOut.Request(1));
			running[0].Stop();
			// next being admitted at once after one slot frees shows the timed-out request no
			// longer sits ahead of it in the queue.
			Assert.True(next.Request(5));
			Assert.True(next.AdmittedAtOnce);

			next.Stop();
			for (int i = 1; i < running.Length; i++)
			{
				running[i].Stop();
			}
		}

		[Fact]
		public void RequestWithoutPeriodDelegateWaitsWithoutLimit()
		{
			IAdmissionManager manager = AdmissionManager.Current;
			DataDescription waiting = new DataDescription();
			waiting.TaskInfo = "TaskSessionID=1";

			// A string admission object and null period delegates; the second request is still
			// waiting after three seconds, until the string's admission is stopped.
			Assert.True(manager.RequestAdmission("ClientTransportingJob", "abc", null));
			Task<bool> request = Task.Run(delegate
			{
				return manager.RequestAdmission("ClientTransportingJob", waiting, null);
			});
			Assert.False(request.Wait(TimeSpan.FromSeconds(3)));

			manager.StopAdmission("ClientTransportingJob", "abc");
			Assert.True(Caller.Admitted(request));
			// Without a delegate, the admission period is shown to exceed 1000 days.
			Assert.True(manager.GetAdmissionPeriod("ClientTransportingJob", waiting) > TimeSpan.FromDays(1000));
			manager.StopAdmission("ClientTransportingJob", waiting);
		}
	}
}
