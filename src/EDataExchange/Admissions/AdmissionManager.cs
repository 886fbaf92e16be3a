/*
 * Controls how many objects of each admission type run at once, using configured minimum and
 * maximum counts, and keeps the rest waiting in per-type queues. RequestAdmission registers the
 * object as waiting, asks StartWaitingAddmissions to apply the admission rule, and blocks until
 * the object's key appears in the running dictionary or its period runs out. Entries leave through
 * StopAdmission, or through the periodic ProcessAdmissions timer, which drops expired entries,
 * starts whatever the rule now allows and wakes one waiter. All dictionaries and queues are shared
 * state guarded by syncObj, and a type string may carry a connection suffix that splits one
 * configured type into separate queues.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DataExchange.Interfaces;
using DataExchange.Root;
using DataExchange.Types;


namespace DataExchange.Admissions
{
	/// <summary>
	/// Manages admissions for multiply resources which can't be used simultaneously
	/// </summary>
	public class AdmissionManager : RemotingObject, IAdmissionManager
	{
		#region members
		internal static IDataExchangeLogger Log = DataExchangeServiceProvider.GlobalDataExchangeService.DataExchangeLogger;

		private static AdmissionManager current = null;
		/// <summary>
		/// syncObjCurrent guards only the creation of the shared instance; syncObj guards every
		/// dictionary and queue below.
		/// </summary>
		protected static readonly object syncObjCurrent = new object();
		protected readonly object syncObj = new object();

		/// <summary>
		/// The first get builds the instance, and its constructor starts the timer, so periodic
		/// processing begins on first use.
		/// </summary>
		public static AdmissionManager Current
		{
			get
			{
				lock (AdmissionManager.syncObjCurrent)
				{
					if (current == null)
					{
						current = new AdmissionManager();
					}
					return current;
				}
			}
		}

		/// <summary>
		/// the dictionary of waiting queues.
		/// the key is the admission type and value  is a dictionary of waiting admission objects queues
		/// </summary>
		protected Dictionary<string, AdmissionQueue> waitingQueues = new Dictionary<string,AdmissionQueue>();

		/// <summary>
		/// the dictionary of waiting objects.
		/// the key is the admission type and value  is a dictionary of waiting admission objects
		/// </summary>
		protected Dictionary<string, Dictionary<string, AdmissionObject>> waitingObjects = new Dictionary<string, Dictionary<string, AdmissionObject>>();
		/// <summary>
		/// the dictionary of running admission objects.
		/// the key is the admission type and value is a dictionary of running admission objects
		/// </summary>
		protected Dictionary<string, Dictionary<string, AdmissionObject>> runningObjects = new Dictionary<string, Dictionary<string, AdmissionObject>>();
		/// <summary>
		/// the dictionary of last use timestamp of repeatable processes.
		/// the key is the admission type and value is a dictionary of last used timestamps
		/// </summary>
		protected Dictionary<string, Dictionary<string, DateTime>> lastUseTimes = new Dictionary<string, Dictionary<string, DateTime>>();

		/// <summary>
		/// maximal count of running objects by admission type
		/// </summary>
		protected Dictionary<string, int> maxRunningCount = new Dictionary<string,int>();
		/// <summary>
		/// minimal count of running objects by admission type
		/// </summary>
		protected Dictionary<string, int> minRunningCount = new Dictionary<string, int>();
		/// <summary>
		/// maximal time of object waiting by admission type
		/// </summary>
		protected Dictionary<string, TimeSpan> maxAdmissionWaitingPeriod = new Dictionary<string, TimeSpan>();

		/// <summary>
		/// Auto-reset, so each Set in ProcessAdmissions releases only one thread blocked in the
		/// RequestAdmission wait loop, and that thread then rechecks its own entry.
		/// </summary>
		protected readonly AutoResetEvent syncEventGlobal = new AutoResetEvent(false);
		/// <summary>
		/// Milliseconds, converted from a setting given in seconds.
		/// </summary>
		protected readonly int processAdmissionsTimeout;
		protected Timer timerProcessAdmissions;
		/// <summary>
		/// A queue mode of 2 turns on queue-state logging and 1 turns on the simple queue mode; any
		/// other value leaves both off.
		/// </summary>
		protected readonly bool logInternalQueueState;
		protected readonly bool useSimpleQueueMode;

		#endregion

		#region c-tor

		/// <summary>
		/// Constructor
		/// </summary>
		protected AdmissionManager()
		{
			// The setting is in seconds with a default of 30, so the default gives 30000 ms.
			processAdmissionsTimeout = SettingsParser.GetAppSetting<int>("DEProcessAdmissionsTimeout", 30) * 1000;
			// The period is Infinite, so the timer fires once; ProcessAdmissions re-arms it when
			// it finishes, and runs cannot overlap.
			timerProcessAdmissions = new Timer(new TimerCallback(ProcessAdmissions), null, processAdmissionsTimeout, Timeout.Infinite);


			// Limits are keyed by the plain type name; per-connection types from
			// GetInternalAdmissionType reach these entries through GetOriginalAdmissionType, so
			// each connection is counted separately against the same limits.
			maxRunningCount.Add("ClientTransportingJob", SettingsParser.GetAppSetting<int>("DEMaxClientTransportingJobAdmissions", 50));
			maxRunningCount.Add("ServerTransportingJob", SettingsParser.GetAppSetting<int>("DEMaxServerTransportingJobAdmissions", 50));
			maxRunningCount.Add("DBReaderDataProvider", SettingsParser.GetAppSetting<int>("DEMaxDBReaderDataProviderAdmissions", 50));
			maxRunningCount.Add("DBWriterDataProvider", SettingsParser.GetAppSetting<int>("DEMaxDBWriterDataProviderAdmissions", 50));
			maxRunningCount.Add("ClientTransportAccess", SettingsParser.GetAppSetting<int>("DEMaxClientTransportAccessAdmissions", 50));
			maxRunningCount.Add("ServerTransportAccess", SettingsParser.GetAppSetting<int>("DEMaxServerTransportAccessAdmissions", 50));

			minRunningCount.Add("ClientTransportingJob", SettingsParser.GetAppSetting<int>("DEMinClientTransportingJobAdmissions", 5));
			minRunningCount.Add("ServerTransportingJob", SettingsParser.GetAppSetting<int>("DEMinServerTransportingJobAdmissions", 5));
			minRunningCount.Add("DBReaderDataProvider", SettingsParser.GetAppSetting<int>("DEMinDBReaderDataProviderAdmissions", 5));
			minRunningCount.Add("DBWriterDataProvider", SettingsParser.GetAppSetting<int>("DEMinDBWriterDataProviderAdmissions", 5));
			minRunningCount.Add("ClientTransportAccess", SettingsParser.GetAppSetting<int>("DEMinClientTransportAccessAdmissions", 5));
			minRunningCount.Add("ServerTransportAccess", SettingsParser.GetAppSetting<int>("DEMinServerTransportAccessAdmissions", 5));

			// The default of zero seconds turns off the start-by-queue-age clause in
			// StartWaitingAddmissions.
			maxAdmissionWaitingPeriod.Add("ClientTransportingJob", TimeSpan.FromSeconds(SettingsParser.GetAppSetting<int>("DEPeriodClientTransportingJobAdmissions", 0)));
			maxAdmissionWaitingPeriod.Add("ServerTransportingJob", TimeSpan.FromSeconds(SettingsParser.GetAppSetting<int>("DEPeriodServerTransportingJobAdmissions", 0)));
			maxAdmissionWaitingPeriod.Add("DBReaderDataProvider", TimeSpan.FromSeconds(SettingsParser.GetAppSetting<int>("DEPeriodDBReaderDataProviderAdmissions", 0)));
			maxAdmissionWaitingPeriod.Add("DBWriterDataProvider", TimeSpan.FromSeconds(SettingsParser.GetAppSetting<int>("DEPeriodDBWriterDataProviderAdmissions", 0)));
			maxAdmissionWaitingPeriod.Add("ClientTransportAccess", TimeSpan.FromSeconds(SettingsParser.GetAppSetting<int>("DEPeriodClientTransportAccessAdmissions", 0)));
			maxAdmissionWaitingPeriod.Add("ServerTransportAccess", TimeSpan.FromSeconds(SettingsParser.GetAppSetting<int>("DEPeriodServerTransportAccessAdmissions", 0)));

			int admissionQueueMode = SettingsParser.GetAppSetting<int>("DEAdmissionQueueMode", 0);
			logInternalQueueState = (admissionQueueMode == 2);
			useSimpleQueueMode = (admissionQueueMode == 1);
		}
		#endregion

		#region admission calculation
		/// <summary>
		/// Returns true only when the object's key is in the running dictionary before its period
		/// runs out; on false, any entry it left behind is removed through StopAdmission.
		/// </summary>
		public virtual bool RequestAdmission(string admissionType, object admissionObject, GetAdmissionPeriodDelegate getAdmissionPeriod)
		{
			bool result = false;

			// The caller joins the thread, so the call stays blocking; result is written inside
			// the delegate and read only after Join.
			Thread thread = new Thread(delegate()
			{
				bool needWait = true;
				TimeSpan waitTimeout = TimeSpan.MaxValue;
				DateTime expirationTimeout = DateTime.MaxValue;

				// The captured parameter is replaced with the internal type, so later steps,
				// including the final StopAdmission, use the per-connection name.
				admissionType = GetInternalAdmissionType(admissionType, admissionObject);
				string key = AdmissionObject.GetObjectKey(admissionObject);
				string repeatableKey = AdmissionObject.GetObjectRepeatableKey(admissionObject);
				bool isRepeatable = AdmissionObject.IsRepeatable(admissionObject);
				// The delegate's period both bounds each lock or event wait and sets when the
				// entry expires; with a null delegate neither is limited in practice.
				CalculateAdmissionData(admissionType, admissionObject, getAdmissionPeriod, out waitTimeout, out expirationTimeout);

				AdmissionObject admission = null;
				// A zero or negative period, or failure to get the lock in time, leaves result
				// false and ends in StopAdmission.
				if (waitTimeout > TimeSpan.Zero
					&& Monitor.TryEnter(syncObj, waitTimeout))
				{
					try
					{
						DateTime lastUseTime = DateTime.UtcNow;
						Dictionary<string, DateTime> lastDict = null;
						// For a repeatable task the first request stores now under the repeatable
						// key; a new entry is built with the stored time, so it is ordered in the
						// queue by the task's previous admission. The stored time is moved to now
						// once the entry is created.
						if (isRepeatable)
						{
							if (lastUseTimes.ContainsKey(admissionType))
							{
								lastDict = lastUseTimes[admissionType];
							}
							else
							{
								lastDict = new Dictionary<string, DateTime>();
								lastUseTimes[admissionType] = lastDict;
							}
							if (lastDict.ContainsKey(repeatableKey))
							{
								lastUseTime = lastDict[repeatableKey];
							}
							else
							{
								lastDict.Add(repeatableKey, lastUseTime);
							}
						}

						Dictionary<string, AdmissionObject> runDict = null;
						if (runningObjects.ContainsKey(admissionType))
						{
							runDict = runningObjects[admissionType];
						}
						// if object is running then stop it and start wait
						if (runDict != null
							&& runDict.ContainsKey(key))
						{
							admission = runDict[key];
							runDict.Remove(key);
							// Dispose also unlinks the entry from its queue, so the request
							// re-enters waiting like a new one.
							admission.Dispose();
							admission = null;
						}

						Dictionary<string, AdmissionObject> waitDict = null;
						if (waitingObjects.ContainsKey(admissionType))
						{
							waitDict = waitingObjects[admissionType];
						}
						else
						{
							waitDict = new Dictionary<string, AdmissionObject>();
							waitingObjects[admissionType] = waitDict;
						}

						AdmissionQueue waitQueue = null;
						if (waitingQueues.ContainsKey(admissionType))
						{
							waitQueue = waitingQueues[admissionType];
						}
						else
						{
							waitQueue = new AdmissionQueue(admissionType, useSimpleQueueMode, logInternalQueueState);
							waitingQueues[admissionType] = waitQueue;
						}

						// if object is waiting then wait even more
						if (waitDict.ContainsKey(key))
						{
							admission = waitDict[key];
							admission.ExpirationTime = expirationTimeout;

							// Reset clears a start signal from an earlier round so the wait below
							// blocks until StartWaitingAddmissions sets it again.
							admission.waitEvent.Reset();
							if (!waitQueue.Contains(admission))
							{
								waitQueue.Enqueue(admission);
							}
						}
						// if object is not waiting then start wait
						else
						{
							admission = new AdmissionObject(key, expirationTimeout, lastUseTime);
							waitDict.Add(key, admission);

							waitQueue.Enqueue(admission);

							if (lastDict != null)
							{
								lastDict[repeatableKey] = DateTime.UtcNow;
							}
							// needWait false marks a newly created entry, which goes to the check
							// below that may start it at once; a repeated request for a waiting
							// key skips that check and goes to the wait loop.
							needWait = false;
						}

						result = true;
					}
					finally
					{
						Monitor.Exit(syncObj);
					}
				}


				// if object is waiting then enshure admission
				if (result && !needWait)
				{
					result = false;
					needWait = true;

					// If the rule dequeues the new entry, it is already in the running dictionary
					// when checked below, and the request returns without waiting.
					StartWaitingAddmissions(admissionType);

					CalculateAdmissionData(admissionType, admissionObject, getAdmissionPeriod, out waitTimeout, out expirationTimeout);
					if (waitTimeout > TimeSpan.Zero
						&& Monitor.TryEnter(syncObj, waitTimeout))
					{
						try
						{
							// From here result true with needWait still true means the entry is
							// queued but not started, which sends control into the wait loop.
							result = true;

							if (runningObjects.ContainsKey(admissionType))
							{
								Dictionary<string, AdmissionObject> runDict = runningObjects[admissionType];
								if (runDict.ContainsKey(key))
								{
									needWait = false;
									AdmissionObject runAdmission = runDict[key];
									runAdmission.ExpirationTime = expirationTimeout;
								}
							}
						}
						finally
						{
							Monitor.Exit(syncObj);
						}
					}
				}

				if (result)
				{
					if (needWait
						&& admission != null)
					{
						result = false;

						// Each pass recomputes the period, so a delegate returning a shrinking
						// period ends the wait. The loop ends on admission, on timeout, or when
						// the entry has left the waiting dictionary after being expired or
						// stopped.
						do
						{
							CalculateAdmissionData(admissionType, admissionObject, getAdmissionPeriod, out waitTimeout, out expirationTimeout);
							if (waitTimeout <= TimeSpan.Zero)
							{
								break;
							}

							// Wakes on this entry's own start signal or on the global signal set
							// by each ProcessAdmissions run.
							if (WaitHandle.WaitAny(new WaitHandle[] { admission.waitEvent, syncEventGlobal }, waitTimeout) == WaitHandle.WaitTimeout)
							{
								break;
							}

							CalculateAdmissionData(admissionType, admissionObject, getAdmissionPeriod, out waitTimeout, out expirationTimeout);
							if (waitTimeout <= TimeSpan.Zero
								|| !Monitor.TryEnter(syncObj, waitTimeout))
							{
								break;
							}
							try
							{
								if (runningObjects.ContainsKey(admissionType))
								{
									Dictionary<string, AdmissionObject> runDict = runningObjects[admissionType];
									if (runDict.ContainsKey(key))
									{
										result = true;
										AdmissionObject runAdmission = runDict[key];
										runAdmission.ExpirationTime = expirationTimeout;
									}
								}

								// Not running and no longer waiting means the entry was removed
								// elsewhere, so further waiting cannot succeed.
								if (!result
									&& (!waitingObjects.ContainsKey(admissionType) || !waitingObjects[admissionType].ContainsKey(key)))
								{
									break;
								}
							}
							finally
							{
								Monitor.Exit(syncObj);
							}
						}
						while (!result && waitTimeout > TimeSpan.Zero);
					}
				}

				if (!result)
				{
					// Removes any waiting or running entry left by a failed request, which may
					// also let another waiting object start.
					StopAdmission(admissionType, admissionObject);
				}
			});
			thread.Start();
			thread.Join();

			return result;
		}
		/// <summary>
		/// Time left before a running entry expires, clamped at zero; zero also when the key is
		/// only waiting or unknown.
		/// </summary>
		public virtual TimeSpan GetAdmissionPeriod(string admissionType, object admissionObject)
		{
			TimeSpan result = TimeSpan.Zero;

			admissionType = GetInternalAdmissionType(admissionType, admissionObject);
			string key = AdmissionObject.GetObjectKey(admissionObject);

			lock (syncObj)
			{
				Dictionary<string, AdmissionObject> runDict = null;
				if (runningObjects.ContainsKey(admissionType))
				{
					runDict = runningObjects[admissionType];
				}

				if (runDict != null
					&& runDict.ContainsKey(key))
				{
					result = (runDict[key].ExpirationTime - DateTime.UtcNow);
					if (result < TimeSpan.Zero)
						result = TimeSpan.Zero;
				}
			}

			return result;
		}
		public virtual void StopAdmission(string admissionType, object admissionObject)
		{
			bool startAdmission = false;
			admissionType = GetInternalAdmissionType(admissionType, admissionObject);
			string key = AdmissionObject.GetObjectKey(admissionObject);

			lock (syncObj)
			{
				Dictionary<string, AdmissionObject> dict = null;
				// The running dictionary is checked first, then the waiting one; an unknown key
				// changes nothing and starts nothing.
				if (runningObjects.ContainsKey(admissionType) && runningObjects[admissionType].ContainsKey(key))
				{
					dict = runningObjects[admissionType];
				}
				else if (waitingObjects.ContainsKey(admissionType))
				{
					dict = waitingObjects[admissionType];
				}

				if (dict != null
					&& dict.ContainsKey(key))
				{
					AdmissionObject admission = dict[key];
					dict.Remove(key);
					admission.Dispose();

					startAdmission = true;
				}
			}

			if (startAdmission)
			{
				// Runs after the lock is released and takes it again; the freed place may admit
				// the next waiting entry of this type.
				StartWaitingAddmissions(admissionType);
			}
		}
		#endregion

		#region protected methods
		protected virtual void ProcessAdmissions(object state)
		{
			// The timer is stopped for the run, and finally re-arms it for one more period even if
			// this run throws.
			timerProcessAdmissions.Change(Timeout.Infinite, Timeout.Infinite);
			try
			{
				lock (syncObj)
				{
					ClearAdmissionsCollection(waitingObjects);
					ClearAdmissionsCollection(runningObjects);
				}

				StartWaitingAddmissions(null);
				syncEventGlobal.Set();
			}
			finally
			{
				timerProcessAdmissions.Change(processAdmissionsTimeout, Timeout.Infinite);
			}
		}
		protected virtual void ClearAdmissionsCollection(Dictionary<string, Dictionary<string, AdmissionObject>> collection)
		{
			lock (syncObj)
			{
				foreach (string tp in collection.Keys)
				{
					Dictionary<string, AdmissionObject> adms = collection[tp];
					// Keys are copied so expired entries can be removed from the inner dictionary
					// while looping.
					string[] ids = new string[adms.Count];
					adms.Keys.CopyTo(ids, 0);

					AdmissionQueue queue = null;
					if (collection == waitingObjects)
					{
						if (waitingQueues.ContainsKey(tp))
						{
							queue = waitingQueues[tp];
						}
						else
						{
							queue = new AdmissionQueue(tp, useSimpleQueueMode, logInternalQueueState);
							waitingQueues[tp] = queue;
						}
					}

					foreach (string id in ids)
					{
						AdmissionObject adm = adms[id];
						// Entries with DateTime.MaxValue expiration, from a null period delegate,
						// never expire here.
						if (adm.ExpirationTime < DateTime.UtcNow)
						{
							adms.Remove(id);
							adm.Dispose();
						}
						else
						{
							// Live waiting entries not found in their queue are put back so
							// StartWaitingAddmissions can dequeue them.
							if (collection == waitingObjects
								&& !queue.Contains(adm))
							{
								queue.Enqueue(adm);
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// A null type processes every type that has a waiting dictionary. Entries are moved from
		/// waiting to running under the lock, and their events are set after it is released.
		/// </summary>
		protected virtual void StartWaitingAddmissions(string admissionType)
		{
			bool notify = false;
			List<AdmissionObject> starting = new List<AdmissionObject>();

			lock (syncObj)
			{
				string[] tps = null;
				if (admissionType == null)
				{
					tps = new string[waitingObjects.Count];
					waitingObjects.Keys.CopyTo(tps, 0);
				}
				else
				{
					tps = new string[] { admissionType };
				}

				foreach (string tp in tps)
				{
					admissionType = tp;
					Dictionary<string, AdmissionObject> waitDict = null;
					if (waitingObjects.ContainsKey(admissionType))
					{
						waitDict = waitingObjects[admissionType];
					}

					Dictionary<string, AdmissionObject> runDict = null;
					if (runningObjects.ContainsKey(admissionType))
					{
						runDict = runningObjects[admissionType];
					}
					else
					{
						// After this the running dictionary is never null, so the check below
						// always passes.
						runDict = new Dictionary<string, AdmissionObject>();
						runningObjects[admissionType] = runDict;
					}

					if (waitDict != null
						|| runDict != null)
					{
						string originalAdmissionType = GetOriginalAdmissionType(admissionType);
						int maxRunning = 50;
						if (maxRunningCount.ContainsKey(originalAdmissionType))
						{
							maxRunning = maxRunningCount[originalAdmissionType];
						}
						int minRunning = 5;
						if (minRunningCount.ContainsKey(originalAdmissionType))
						{
							minRunning = minRunningCount[originalAdmissionType];
						}
						TimeSpan maxWaiting = TimeSpan.Zero;
						if (maxAdmissionWaitingPeriod.ContainsKey(originalAdmissionType))
						{
							maxWaiting = maxAdmissionWaitingPeriod[originalAdmissionType];
						}
						// A minimum above the maximum raises the maximum, so the minimum is always
						// reachable.
						if (minRunning > maxRunning)
						{
							maxRunning = minRunning;
						}

						int running = 0;
						if (runDict != null)
						{
							running = runDict.Count;
						}
						int waiting = 0;
						if (waitDict != null)
						{
							waiting = waitDict.Count;
						}
						if (waitingQueues.ContainsKey(admissionType))
						{
							AdmissionQueue waitQueue = waitingQueues[admissionType];
							// Starts entries while any wait and either running is below the
							// minimum, or running is below the maximum and waiting exceeds running
							// + k(k+1)/2 with k = running - minimum, or the queue has not been
							// dequeued for longer than maxWaiting. With minimum 5 and 7 running,
							// the threshold is 7 + 2*3/2 = 10, so an eighth starts only with 11 or
							// more waiting. The age clause does not check the maximum.
							while (waiting > 0
								&& (running < minRunning
									|| (running < maxRunning
										&& waiting > (running + (running - minRunning)*(running - minRunning + 1)/2))
									|| (maxWaiting != TimeSpan.Zero
										&& ((DateTime.UtcNow - waitQueue.LastDequeueTime) > maxWaiting))))
							{
								// The head of the queue is taken; an empty queue ends the loop
								// even if the waiting dictionary still counts entries.
								AdmissionObject admission = waitQueue.DequeueFirst();
								if (admission == null)
								{
									break;
								}

								starting.Add(admission);

								if (waitDict != null
									&& waitDict.ContainsKey(admission.Key))
								{
									waitDict.Remove(admission.Key);
								}
								if (runDict != null
									&& !runDict.ContainsKey(admission.Key))
								{
									runDict.Add(admission.Key, admission);
								}

								running++;
								waiting--;
								notify = true;
							}
						}
					}
				}
			}

			if (notify)
			{
				foreach (AdmissionObject admission in starting)
				{
					admission.waitEvent.Set();
				}
			}
		}
		protected virtual void CalculateAdmissionData(
			string admissionType,
			object admissionObject,
			GetAdmissionPeriodDelegate getAdmissionPeriod,
			out TimeSpan admissionPeriod,
			out DateTime expirationTime
			)
		{
			// A null delegate means no limit: TimeSpan.MaxValue, with expiration
			// DateTime.MaxValue.
			admissionPeriod = (getAdmissionPeriod != null
				? getAdmissionPeriod(admissionType, admissionObject)
				: TimeSpan.MaxValue);

			expirationTime = (admissionPeriod == TimeSpan.MaxValue
				? DateTime.MaxValue
				: DateTime.UtcNow + admissionPeriod);
			// Expiration is computed first from the full period; only the wait timeout is capped,
			// because Monitor.TryEnter and WaitHandle.WaitAny reject timeouts above Int32.MaxValue
			// milliseconds.
			if (admissionPeriod.TotalMilliseconds > int.MaxValue)
				admissionPeriod = TimeSpan.FromMilliseconds(int.MaxValue);
		}

		/// <summary>
		/// Only DataDescription objects of the two DB provider types get a suffix. A named
		/// connection gives, for example, "DBReaderDataProvider.Sales"; no connection or the
		/// default one gives "DBReaderDataProvider._DataProvider_" plus the provider ID, or nothing
		/// after the prefix when the ID is empty.
		/// </summary>
		protected virtual string GetInternalAdmissionType(string admissionType, object admissionObject)
		{
			string result = admissionType;

			string connectionKey = null;
			string objectKey = null;
			DataDescription dataDescr = admissionObject as DataDescription;
			if (dataDescr != null)
			{
				string defCon = "Connection_Default";
				switch (admissionType)
				{
					case "DBReaderDataProvider":
						connectionKey = SettingsParser.GetSetting(dataDescr.ProviderInfo, "ConnectionNameSource");
						objectKey = SettingsParser.GetSetting(dataDescr.DataInfo, "SourceDataProviderID");
			  			break;
					case "DBWriterDataProvider":
						connectionKey = SettingsParser.GetSetting(dataDescr.ProviderInfo, "ConnectionNameTarget");
						objectKey = SettingsParser.GetSetting(dataDescr.DataInfo, "TargetDataProviderID");
			  			break;
					default:
						connectionKey = null;
						objectKey = null;
						defCon = null;
						break;
				}
				if (defCon != null)
				{
					if (string.IsNullOrEmpty(connectionKey))
					{
						connectionKey = defCon;
					}
					// The comparison ignores case, so any spelling of the default connection name
					// is grouped by provider ID instead.
					if (connectionKey.ToLower() == defCon.ToLower())
					{
						if (string.IsNullOrEmpty(objectKey))
						{
							objectKey = string.Empty;
						}
						connectionKey = "_DataProvider_" + objectKey;
					}
				}
			}

			if (connectionKey != null)
			{
				result = result + "." + connectionKey;
			}

			return result;
		}

		/// <summary>
		/// Strips everything from the first "." on, so "DBWriterDataProvider.Sales" maps back to
		/// "DBWriterDataProvider" for the limit lookups.
		/// </summary>
		protected virtual string GetOriginalAdmissionType(string admissionType)
		{
			string result = admissionType;

			int idx = result.IndexOf(".");
			if (idx >= 0)
			{
				result = result.Substring(0, idx);
			}

			return result;
		}
		#endregion
	}
}
