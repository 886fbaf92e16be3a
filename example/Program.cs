/*
 * Runs four jobs, each named by its TaskSessionID setting, through the admission manager. Ask
 * starts a thread whose request's period callback returns the given seconds. Main joins each
 * thread before its next step, except job 4, whose wait overlaps the stopping of job 1. Print
 * stamps messages with the seconds since start.
 */
using System;
using System.Threading;
using DataExchange.Admissions;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Example
{
	/// <summary>
	/// Asks for ServerTransportingJob admissions, of which App.config lets two run at once
	/// </summary>
	public class Program
	{
		private const string AdmissionType = "ServerTransportingJob";
		private static readonly IAdmissionManager manager = AdmissionManager.Current;
		/// <summary>
		/// Set first in Main, because Print measures elapsed time from it.
		/// </summary>
		private static DateTime start;

		public static void Main()
		{
			start = DateTime.UtcNow;
			DataDescription[] jobs = new DataDescription[4];
			for (int i = 0; i < jobs.Length; i++)
			{
				jobs[i] = new DataDescription();
				jobs[i].TaskInfo = "TaskSessionID=" + (i + 1);
			}

			Ask(jobs[0], 10).Join();
			Ask(jobs[1], 10).Join();
			Print("job 1 has " + manager.GetAdmissionPeriod(AdmissionType, jobs[0]).TotalSeconds.ToString("0.0") + " s left");

			// both places are taken, so job 3 waits for 2 s in vain
			Ask(jobs[2], 2).Join();

			Thread waiting = Ask(jobs[3], 10);
			// The pause lets job 4's request start waiting before job 1's admission is stopped.
			Thread.Sleep(1000);
			Print("job 1 stops");
			manager.StopAdmission(AdmissionType, jobs[0]);
			waiting.Join();

			foreach (DataDescription job in jobs)
			{
				manager.StopAdmission(AdmissionType, job);
			}
		}

		private static Thread Ask(DataDescription job, int seconds)
		{
			// For example, "TaskSessionID=3" gives the name "job 3".
			string name = "job " + SettingsParser.GetSetting(job.TaskInfo, "TaskSessionID");
			Thread thread = new Thread(delegate()
			{
				Print(name + " asks for admission with a period of " + seconds + " s");
				bool admitted = manager.RequestAdmission(AdmissionType, job, delegate(string admissionType, object admissionObject)
				{
					return TimeSpan.FromSeconds(seconds);
				});
				Print(name + (admitted ? " is admitted" : " is not admitted"));
			});
			thread.Start();
			return thread;
		}

		private static void Print(string text)
		{
			Console.WriteLine((DateTime.UtcNow - start).TotalSeconds.ToString("0.0") + " s: " + text);
		}
	}
}
