/*
 * Builds telemetry events from caller key/value data, wraps them with device, OS and app details
 * into a JSON payload, and posts them through JsonTransmitter, caching any payload that fails to
 * send. LogEvent hands the work to a BackgroundWorker tracked in _threadPool, while LogEventWaited
 * runs the same DoLogEvent path on the caller's thread and returns the outcome. After each
 * successful send, DoLogEvent tries to flush the offline cache, and a named mutex lets only one
 * flusher run at a time across processes using the same app name. Device fields are read once in
 * the constructor; the OS name and version are read from the registry for each payload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using NordaDex.Core.Logging;
using NordaDex.Metrics.Cache;
using NordaDex.Metrics.Model;
using NordaDex.Metrics.Utilities;
using Microsoft.Win32;

namespace NordaDex.Metrics
{
	/// <summary>
	/// Holds app and device details captured at construction and stamps them into every payload it
	/// builds.
	/// </summary>
	public sealed class EvritraQualityStats : IEvritraQualityStats
	{
		/// <summary>
		/// Offline store for payloads that failed to send; TransmitCache reads it back and resends
		/// from the last entry backwards.
		/// </summary>
		private readonly IEventCacheProvider _ludpOfflineCacheManager;

		/// <summary>
		/// TransmitCache pauses for PauseTime milliseconds whenever its list index is a multiple of
		/// PauseAfterRecords.
		/// </summary>
		private const int PauseAfterRecords = 10;
		private const int PauseTime = 100;

		/// <summary>
		/// Static and named, so other processes that use the same app name open the same locks, and
		/// each new instance replaces the handles stored here.
		/// </summary>
		private static Mutex _TransmitCacheLock;
		private static Mutex _InitializeLock;

		private const string InitializeGuid = "7A62E6A1-AC1C-444B-92E5-4D9444AD330C";
		private const string TransmitCacheGuid = "135CC0D7-9FAF-48C6-986C-9F6998A0955E";

		/// <summary>
		/// Running BackgroundWorkers, added before start and removed on completion; guarded by
		/// locking the list itself because completion may arrive on another thread.
		/// </summary>
		private readonly List<BackgroundWorker> _threadPool;

		/// <summary>
		/// Pause waits on this; if it is signalled, Pause reports it and the flush loop stops
		/// early.
		/// </summary>
		private AutoResetEvent threadKilledEvent = new AutoResetEvent(false);
		private readonly JsonTransmitter ludpTransmitter = new JsonTransmitter();
		/// <summary>
		/// Never sent as is; CreateJsonData sends it only through HashData.
		/// </summary>
		private string _serialNumber;

		private string _mtm;
		private string _brand;
		private string _subbrand;
		private string _family;
		/// <summary>
		/// Placeholder until the constructor stores the real local UTC offset, which is then reused
		/// for every timestamp.
		/// </summary>
		private readonly string _currentTimeZoneOffset = "00:00:00";

		/// <summary>
		/// Geo class and geo type values passed to GetUserGeoID and GetGeoInfo in
		/// GetUsersTwoLetterCountryCode.
		/// </summary>
		private const int GEOCLASS_NATION = 16;
		private const int GEO_ISO2 = 4;


		/// <summary>
		/// Throws ArgumentNullException, with no parameter name, when appName or appID is null or
		/// empty; installFolder is passed to the file cache unchecked.
		/// </summary>
		public EvritraQualityStats(string appName, string installFolder, string appID)
		{
			SystemInfo sysinfo = new SystemInfo();

			MutexSecurity ms = new MutexSecurity();

			if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(appID))
			{
				throw new ArgumentNullException();
			}

			// Add the FullControl rights  
			MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
			// The rule grants the Everyone group full control, so processes running under other
			// accounts can open and wait on the same named mutexes.
			ms.AddAccessRule(rule);

			bool mutexCreated;
			// Mutex names are the fixed GUID, a hyphen and appName, so processes with the same
			// appName share the locks; initiallyOwned is false, so no thread holds them yet.
			_InitializeLock = new Mutex(false, InitializeGuid + '-' + appName, out mutexCreated, ms);
			_TransmitCacheLock = new Mutex(false, TransmitCacheGuid + '-' + appName, out mutexCreated, ms);

			// Captured once here and reused by GetDateTimeNow for every later stamp.
			_currentTimeZoneOffset = GetCurrentTimeZoneOffset();

			AppName = appName;
			// Version of the entry assembly, that is the host application, not of this library;
			// SDKVersion is read separately in CreateJsonData.
			AppVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
			AppID = appID;
			// These assignments go through the property setters, which turn null or empty values
			// into Unknown; Country and Locale are stored as given.
			Mtm = sysinfo.ModelNumber;
			Brand = sysinfo.Brand;
			SubBrand = sysinfo.SubBrand;
			Family = sysinfo.Family;
			Country = sysinfo.Country;
			Locale = sysinfo.Locale;
			_serialNumber = sysinfo.SerialNumber;

			_ludpOfflineCacheManager = new TextFileCache(installFolder); 

			// initial the threadPool to empty
			_threadPool = new List<BackgroundWorker>();
		}

		#region Properties

		public string AppName
		{
			get;
			private set;
		}

		public string AppVersion
		{
			get;
			private set;
		}

		public string AppID
		{
			get;
			private set;
		}

		/// <summary>
		/// Brand, SubBrand and Family follow the same pattern: a null or empty value is stored as
		/// Unknown, so the payload carries Unknown instead of an empty field.
		/// </summary>
		public string Mtm
		{
			get
			{
				return _mtm;
			}

			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_mtm = Constants.UnknownString; 
					return;
				}

				_mtm = value;
			}
		}

		public string Brand
		{
			get
			{
				return _brand;
			}

			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_brand = Constants.UnknownString;
					return;
				}

				_brand = value;
			}
		}

		public string SubBrand
		{
			get
			{
				return _subbrand;
			}

			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_subbrand = Constants.UnknownString;
					return;
				}

				_subbrand = value;
			}
		}

		public string Family
		{
			get
			{
				return _family;
			}

			set
			{
				if (string.IsNullOrEmpty(value))
				{
					_family = Constants.UnknownString;
					return;
				}

				_family = value;
			}
		}

		public string Country
		{
			get;
			private set;
		}

		public string Locale
		{
			get;
			private set;
		}


		/// <summary>
		/// Synchronous variant: builds the same dictionary as LogEvent, then runs DoLogEvent on the
		/// calling thread with no worker, so it blocks for the HTTP send and any cache flush. An
		/// empty eventName or an exception caught here leaves the default Cached as the result.
		/// </summary>
		public LogEventStatus LogEventWaited(string eventName, IDictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, 
											EventPriority priority = EventPriority.Normal)
		{
			LogEventStatus status = LogEventStatus.Cached;

			try
			{
				if (!string.IsNullOrEmpty(eventName))
				{
					// Need to add the eventName and priority values so that the can be formatted
					Dictionary<string, string> transmitData = new Dictionary<string, string>();

					// Add the event name and priority
					transmitData[Constants.EventName] = eventName;
					// Category and subcategory may be null; CreateJsonData turns null into an
					// empty string.
					transmitData[Constants.EventCategory] = eventCategory;
					transmitData[Constants.EventSubCategory] = eventSubCategory;
					transmitData[Constants.EventPriority] = priority.ToString();

					// Add the individual values to the data
					if (eventParms != null)
					{
						// Caller values are copied after the fixed keys, so a caller key wins:
						// eventName "A" with eventParms {EventName:"B"} sends the name "B".
						foreach (KeyValuePair<string, string> oneEventValue in eventParms)
						{
							transmitData[oneEventValue.Key] = oneEventValue.Value;
						}
					}

					// Transmit now wait for the response
					BackgroundWorkerParameters parms = new BackgroundWorkerParameters(transmitData, true, true);
					status = DoLogEvent(null, parms);
				}
				else
				{
					Logger.Log(LogSeverity.Warning, "eventName is not set in LogEvent");
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ": " + ex.Message);
			}
			return status;
		}

		/// <summary>
		/// Fire-and-forget variant: returns once the event is handed to a background worker, and
		/// the outcome only reaches the log.
		/// </summary>
		public void LogEvent(string eventName, IDictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null,
											EventPriority priority = EventPriority.Normal)
		{
			try
			{
				if (!string.IsNullOrEmpty(eventName))
				{
					// threadPool is to control how many threads will be opened at the same time.
					Dictionary<string, string> transmitData = new Dictionary<string, string>
					{
						[Constants.EventName] = eventName,
						[Constants.EventCategory] = eventCategory,
						[Constants.EventSubCategory] = eventSubCategory,
						[Constants.EventPriority] = priority.ToString()
					};

					// Add the individual values to the data
					if (eventParms != null)
					{
						// As in LogEventWaited, caller keys override the four fixed entries.
						foreach (KeyValuePair<string, string> oneEventValue in eventParms)
						{
							transmitData[oneEventValue.Key] = oneEventValue.Value;
						}
					}

					// Transmit
					ThreadedLogEvent(transmitData, true, true);
				}
				else
				{
					Logger.Log(LogSeverity.Warning, "eventName is not set in LogEvent");
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ": " + ex.Message);
			}
		}

		/// <summary>
		/// TimeSpan text such as 05:30:00 or -05:00:00; positive offsets carry no plus sign.
		/// </summary>
		private string GetCurrentTimeZoneOffset()
		{
			return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();
		}

		#endregion

		#region Private Methods 

		/// <summary>
		/// Each event gets its own BackgroundWorker; if creating or starting it throws, the error
		/// is logged and the event is neither sent nor cached.
		/// </summary>
		private void ThreadedLogEvent(Dictionary<string, string> eventData, bool formatData, bool useNewFormat)
		{
			try
			{
				BackgroundWorker backgroundTransmitter = new BackgroundWorker();
				BackgroundWorkerParameters parms = new BackgroundWorkerParameters(eventData, formatData, useNewFormat);

				backgroundTransmitter.WorkerSupportsCancellation = true;

				// DoWork runs on a pool thread; RunWorkerCompleted fires after it finishes, which
				// removes the worker from _threadPool.
				backgroundTransmitter.DoWork += new DoWorkEventHandler(BackgroundTransmitter_DoWork);
				backgroundTransmitter.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);

				// very important to open and close the thread in the receiving function.
				lock (_threadPool)
				{
					// Added before RunWorkerAsync so the completion handler always finds the
					// worker to remove, however fast the work finishes.
					_threadPool.Add(backgroundTransmitter);
				}

				// Now start the worker
				backgroundTransmitter.RunWorkerAsync(parms);
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ex.TargetSite.ToString());
			}
		}

		/// <summary>
		/// Drops the finished worker from _threadPool under the same lock as ThreadedLogEvent,
		/// because this handler may run on a different thread from the one that started the worker.
		/// </summary>
		private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				if (sender != null)
				{
					if (sender is BackgroundWorker theThread)
					{
						// removed the Background Worker that completed
						lock (_threadPool)
						{
							_threadPool.Remove(theThread);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in backgroundTransmitter_RunWorkerCompleted: " + ex.Message);
			}
		}

		/// <summary>
		/// Shared by both paths: sender is the worker for LogEvent and null for LogEventWaited. On
		/// a successful send it also tries to flush earlier cached events, and that flush's result
		/// does not change the returned status. A failed send yields Cached because LogJsonEvent
		/// has already tried to cache the payload; NotSent comes only from null parms or an
		/// exception.
		/// </summary>
		private LogEventStatus DoLogEvent(BackgroundWorker sender, BackgroundWorkerParameters parms)
		{
			LogEventStatus status = LogEventStatus.NotSent;
			try
			{
				if (parms != null)
				{
					EventPriority theEventPriority = EventPriority.Normal;

					// Without the lowercase priority key the event is handled as Normal; the new
					// JSON format takes its priority field from the EventPriority key instead.
					if (parms.EventData.ContainsKey(Constants.priority))
					{
						theEventPriority = ParsePriority(parms.EventData[Constants.priority]);
					}

					if (LogEventToLudp(parms.EventData, theEventPriority, parms.UseNewFormat))
					{
						// The cache is flushed only right after a live send has succeeded.
						TransmitCache(sender, _ludpOfflineCacheManager, ludpTransmitter);
						status = LogEventStatus.SuccessfullySent;
					}
					else
					{
						status = LogEventStatus.Cached;
					}
				}
				else
				{
					Logger.Log(LogSeverity.Error, "Parameters passed to worker thread were not created properly");
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ": " + ex.Message);
			}
			return status;
		}

		/// <summary>
		/// Worker body; exceptions are caught here, so RunWorkerCompleted sees no error, and the
		/// status DoLogEvent returns is discarded.
		/// </summary>
		private void BackgroundTransmitter_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				if (e != null)
				{
					BackgroundWorker worker = sender as BackgroundWorker;
					// Lowers the pool thread to the lowest scheduling priority so sending competes
					// less with the host's own threads.
					Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;

					// Anything other than BackgroundWorkerParameters, including null, is logged
					// and skipped.
					if (e.Argument is BackgroundWorkerParameters parms)
					{
						DoLogEvent(worker, parms);
					}
					else
					{
						Logger.Log(LogSeverity.Error, "Parameters passed to worker thread were not created properly");
					}
				}
				else
				{
					Logger.Log(LogSeverity.Error, "No parameters passed to worker thread");
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Converts the string value of Priority to enum value of EventPriority
		/// </summary>
		/// <param name="priorityStr"></param>
		/// <returns></returns>
		private EventPriority ParsePriority(string priorityStr)
		{
			// Only a case-insensitive "Realtime" maps to Realtime; every other string, such as
			// "High" or "normal", yields Normal.
			EventPriority priorityValue = EventPriority.Normal;
			try
			{
				if (!string.IsNullOrEmpty(priorityStr))
				{
					if (string.Equals(priorityStr, "Realtime", StringComparison.OrdinalIgnoreCase))
					{
						priorityValue = EventPriority.Realtime;
					}
				}
				else
				{
					Logger.Log(LogSeverity.Error, "priorityStr is null of empty");
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in Parse Priority: " + ex.Message);
			}

			// set to normal priority unless the string is set to Realtime
			return priorityValue;
		}

		/// <summary>
		/// Rewrites the cache to hold exactly the events still unsent: clear first, then write the
		/// list, then empty the list. If either cache step throws, the list is left intact and the
		/// error is logged.
		/// </summary>
		private void DumpEventsToCache(List<string> cachedEvents, IEventCacheProvider cacheProvider)
		{
			try
			{
				// assume exception will occur
				cacheProvider.ClearCacheAsync().Wait();
				cacheProvider.CacheMetricsAsync(cachedEvents.ToArray()).Wait();

				// clear so we don't try to grab again
				cachedEvents.Clear();
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Resends cached payloads. WaitOne(0) tries the cross-process lock without waiting; if
		/// another thread or process is already flushing, nothing is sent and false is returned.
		/// Returns true when the cache was empty or the loop ended with no failed send, after which
		/// the cache file is cleared.
		/// </summary>
		private bool TransmitCache(BackgroundWorker me, IEventCacheProvider offlineCache, JsonTransmitter transmitterUsed)
		{
			bool allTransmitted = false;
			if (_TransmitCacheLock.WaitOne(0))
			{
				try
				{
					// Blocks on the async read; the returned list is edited in place as entries
					// are sent.
					List<string> cachedEvents = offlineCache.GetMetricsAsync().Result;
					bool successful = true;
					if (cachedEvents != null && cachedEvents.Any())
					{
						// Walks from the last index down so RemoveAt never shifts entries not yet
						// visited.
						for (int index = cachedEvents.Count - 1; index >= 0; --index)
						{
							try
							{
								if (transmitterUsed.Send(cachedEvents[index]))
								{
									cachedEvents.RemoveAt(index);
																		
									// Records how many entries are still pending after each
									// successful send.
									offlineCache.SaveSentMetricsAsync(cachedEvents.Count).Wait();
								}
								else
								{
									// On the first failed send, the unsent entries at indices 0
									// through index replace the cache file and the loop stops.
									DumpEventsToCache(cachedEvents, offlineCache);
									successful = false;
									break;
								}

								// Take a break after transmitting a set number of records to give other events
								// a chance to send individually.
								int remainder = index % PauseAfterRecords;
								// With 25 entries the loop runs from index 24 and pauses at
								// indices 20, 10 and 0, so at most 10 sends go out between pauses.
								if (remainder == 0)
								{
									// A kill signal during the 100 ms wait ends the loop early.
									if (Pause(PauseTime))
									{
										Logger.Log(LogSeverity.Error, "Exiting because got thread kill event");
										break;
									}
								}
							}
							catch (Exception ex)
							{
								Logger.Log(LogSeverity.Error, string.Format("Exception Occurred while transmitting cache record {0} {1}", index, ex.Message));
								// An exception on one entry marks the run unsuccessful but the
								// loop moves on, leaving that entry in the list.
								successful = false;
							}
						}

						// Set false only by a failed send or an exception above; in that case the
						// cache file is not cleared here.
						if (successful)
						{
							Logger.Log(LogSeverity.Error, "All cached events transmitted, clearing cache file");
							offlineCache.ClearCacheAsync().Wait();
							allTransmitted = true;
						}
					}
					else
					{
						allTransmitted = true;
					}
				}
				catch (Exception ex)
				{
					Logger.Log(LogSeverity.Error, "Exception occurred in " + ex.Source + ": " + ex.Message);
				}
				finally
				{
					// Released in finally on the same thread that acquired it, as Mutex requires.
					_TransmitCacheLock.ReleaseMutex();
				}

				Logger.Log(LogSeverity.Error, "Exiting: TransmitCache Locked Area");
			}

			Logger.Log(LogSeverity.Error, "Exiting: TransmitCache");
			return allTransmitted;
		}

		/// <summary>
		/// Returns true if threadKilledEvent is signalled within pauseTime milliseconds and false
		/// on timeout; either way the calling thread waits up to that long.
		/// </summary>
		private bool Pause(int pauseTime)
		{
			// Exit if event raised, lets pass pausetime as 100ms  
			bool threadKillEventReceived = false;
			if (threadKilledEvent.WaitOne(pauseTime))
			{
				threadKillEventReceived = true;
			}
			return threadKillEventReceived;
		}

		#endregion

		#region Transmit the data

		/// <summary>
		/// Turns the serial number into a salted SHA-256 digest of the UTF-8 text; null or empty
		/// input gives an empty string.
		/// </summary>
		private string HashData(string input)
		{
			string hashedResult = string.Empty;
			string salt = "YOUR_SALT_HERE";


			if (!string.IsNullOrEmpty(input))
			{
				using (SHA256 sha256Hash = SHA256.Create())
				{
					string saltedInput = salt + input;
					byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(saltedInput));

					// Convert byte array to a string   
					StringBuilder builder = new StringBuilder();
					for (int i = 0; i < bytes.Length; i++)
					{
						// x2 writes each byte as two lowercase hex digits, so the 32-byte digest
						// becomes 64 characters.
						builder.Append(bytes[i].ToString("x2"));
					}
					hashedResult = builder.ToString();
				}
			}

			return hashedResult;
		}

		/// <summary>
		/// Builds the single-event JSON payload. Returns an empty string when eventData is null or
		/// any step throws, such as a missing EventName key in the new format; JsonTransmitter.Send
		/// treats empty content as sent.
		/// </summary>
		private string CreateJsonData(Dictionary<string, string> eventData, EventPriority Priority, bool useNewFormat)
		{
			string formattedData = string.Empty;
			try
			{
				if (eventData != null)
				{
					// Copied so the Remove calls below leave the caller's dictionary untouched.
					Dictionary<string, string> transmitData = new Dictionary<string, string>(eventData);

					// each data packet needs to have a SDK version
					JsonData dataToSend = new JsonData();

					// One timestamp serves as both the device time and the default event time.
					string currentDateTime = GetDateTimeNow();
					// The SDK version comes from this library's assembly, unlike AppVersion, which
					// comes from the host.
					dataToSend.SDKVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
					// OS name and version are read from the registry for every payload; the device
					// Id is the hashed serial, not the raw value.
					dataToSend.DeviceInfo = new JsonDeviceInfo
					{
						OS = GetOSName(),
						OSVersion = GetOSVersion(),
						Language = this.Locale,
						Geo = this.Country,
						Brand = this.Brand,
						SubBrand = this.SubBrand,
						Family = this.Family,
						Mtm = this.Mtm,
						Id = HashData(_serialNumber),
						Time = currentDateTime
					};
					// User fields are always sent as empty strings.
					dataToSend.UserInfo = new JsonUserInfo
					{
						UserId = string.Empty,
						SessionId = string.Empty,
						EvritraId = string.Empty
					};
					dataToSend.AppInfo = new JsonAppData
					{
						AppChannel = string.Empty,
						AppKey = this.AppID,
						AppName = this.AppName,
						AppVersion = this.AppVersion
					};

					List<JsonEventData> events = new List<JsonEventData>();
					JsonEventData theEvent = new JsonEventData
					{
						Data = new Dictionary<string, string>()
					};

					if (useNewFormat)
					{
						// Read the specific attributes
						theEvent.Name = transmitData[Constants.EventName] ?? string.Empty;
						// Each reserved key is removed once read so it does not also appear in
						// Data.
						transmitData.Remove(Constants.EventName);

						if (transmitData.ContainsKey(Constants.EventCategory))
						{
							theEvent.Category = transmitData[Constants.EventCategory] ?? string.Empty;
							transmitData.Remove(Constants.EventCategory);
						}
						else
						{
							theEvent.Category = string.Empty;
						}

						if (transmitData.ContainsKey(Constants.EventSubCategory))
						{
							theEvent.SubCategory = transmitData[Constants.EventSubCategory] ?? string.Empty;
							transmitData.Remove(Constants.EventSubCategory);
						}
						else
						{
							theEvent.SubCategory = string.Empty;
						}

						if (transmitData.ContainsKey(Constants.EventCount))
						{
							theEvent.Count = transmitData[Constants.EventCount] ?? string.Empty;
							transmitData.Remove(Constants.EventCount);
						}
						else
						{
							// A missing EventCount defaults to "1"; a present but null one becomes
							// an empty string.
							theEvent.Count = "1";
						}

						if (transmitData.ContainsKey(Constants.EventPriority))
						{
							theEvent.Priority = transmitData[Constants.EventPriority] ?? string.Empty;
							transmitData.Remove(Constants.EventPriority);
						}
						else
						{
							theEvent.Priority = string.Empty;
						}

						if (transmitData.ContainsKey(Constants.EventTime))
						{
							theEvent.Time = transmitData[Constants.EventTime] ?? string.Empty;
							transmitData.Remove(Constants.EventTime);
						}
						else
						{
							// Without EventTime, the event takes the payload's current time.
							theEvent.Time = currentDateTime;
						}

						if (transmitData.ContainsKey(Constants.EventEndTime))
						{
							theEvent.Endtime = transmitData[Constants.EventEndTime] ?? string.Empty;
							transmitData.Remove(Constants.EventEndTime);
						}
						else
						{
							theEvent.Endtime = string.Empty;
						}

						// transmit all of the remaining data key/value pairs
						foreach (KeyValuePair<string, string> oneData in transmitData)
						{
							// Example: {EventName:"Open", EventCategory:null,
							// EventPriority:"Normal", Tab:"2"} gives Name "Open", Category "",
							// Priority "Normal", Count "1" and Data {Tab:"2"}.
							theEvent.Data[oneData.Key] = oneData.Value;
						}

						events.Add(theEvent);
						dataToSend.Events = events.ToArray();
					}
					else
					{
						// Use the previous format for the data collection
						theEvent.Name = transmitData[Constants.events];
						// Older format: the name comes from the events key, where a missing key
						// throws and ends in an empty payload, and the priority comes from the
						// Priority argument.
						theEvent.Priority = Priority.ToString();

						// transmit all of the remaining data key/value pairs
						foreach (KeyValuePair<string, string> oneData in transmitData)
						{
							// Only keys containing eVar with a number above 19 are kept: eVar25 is
							// copied, while eVar5 and list1 are dropped.
							if (oneData.Key.Contains(Constants.eVarBase) && GetEvarNumber(oneData.Key) > 19)
							{
								theEvent.Data[oneData.Key] = oneData.Value;
							}
						}

						events.Add(theEvent);
						dataToSend.Events = events.ToArray();
					}

					formattedData = JsonSerializer.Serialize(dataToSend);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Warning, "Exception in CreateJsonData " + ex.Message);
			}

			// Now create the json formatted string using the dataToSend
			return formattedData;
		}

		/// <summary>
		/// Parses the text after the fourth character; non-numeric text such as "eVarX" leaves 0,
		/// so the key fails the above-19 test.
		/// </summary>
		private uint GetEvarNumber(string eVarString)
		{
			uint number = 0;
			UInt32.TryParse(eVarString.Substring(4), out number);
			return number;
		}

		#endregion

		#region Transmit to LUDP

        /// <summary>
        /// <c>LogEventToLudp</c> method logs events to LUDP. 
        /// </summary>
        /// <param name="eventData"></param>
        /// <param name="Priority"></param>
        /// <param name="useNewFormat"></param>
        /// <returns></returns>
		private bool LogEventToLudp(Dictionary<string, string> eventData, EventPriority Priority, bool useNewFormat)
		{
			// Returns false, without caching, only if eventData is null or LogJsonEvent throws;
			// otherwise it passes on LogJsonEvent's send result.
			bool logged = false;
			try
			{
				if (eventData != null)
				{
					logged = LogJsonEvent(eventData, Priority, ludpTransmitter, _ludpOfflineCacheManager, useNewFormat);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Warning, "Exception in LogEventToLudp " + ex.Message);
			}
			return logged;
		}

		/// <summary>
		/// Sends one formatted payload and, if the send fails or no transmitter is given, appends
		/// it to the cache so TransmitCache can resend it later.
		/// </summary>
		private bool LogJsonEvent(Dictionary<string, string> eventData, EventPriority Priority, JsonTransmitter transmitter, IEventCacheProvider cacheProvider, bool useNewFormat)
		{
			bool logged = false;
			try
			{
				if (eventData != null)
				{
					string formattedData = CreateJsonData(eventData, Priority, useNewFormat);

					if (transmitter != null)
					{
						// An empty payload from CreateJsonData comes back true here, so it is
						// neither posted nor cached.
						logged = transmitter.Send(formattedData);
					}

					if (!logged)
					{
						// The cache write blocks until done; if it throws, the exception is caught
						// below and false is still returned.
						cacheProvider.CacheMetricsAsync(new string[] { formattedData }).Wait();
					}

				}
				else
				{
					Logger.Log(LogSeverity.Warning, "eventData is null in LogJsonEvent");
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Warning, "Exception in LogJsonEvent " + ex.Message);
			}
			return logged;
		}

		#endregion

		#region Transmit Event Data

		/// <summary>
		/// Produces local time as yyyy-MM-ddTHH:mm:ss followed by the stored offset, so 14:05:09
		/// with offset -05:00:00 ends in T14:05:09-05:00:00.
		/// </summary>
		private string GetDateTimeNow()
		{
			DateTime dateTimeNow = DateTime.Now;
			string formattedTime = dateTimeNow.ToString(Constants.Formatting.Time);
			string deviceDateTime =  dateTimeNow.ToString(Constants.Formatting.Date) + "T" + formattedTime + _currentTimeZoneOffset;

			return deviceDateTime;
		}

		private string GetOSName()
		{
			var osName = Constants.OtherString;

			// Registry.GetValue returns null when the key is missing and the given default when
			// only the value is missing; both cases leave Other.
			if (Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSProductName, Constants.OtherString) is string value)
			{
				osName = value;
			}

			return osName;
		}

		/// <summary>
		/// Returns major.minor.build, using CurrentMajorVersionNumber and CurrentMinorVersionNumber
		/// when present and otherwise mapping the older CurrentVersion string, with the build
		/// number telling 6.3 systems apart.
		/// </summary>
		private string GetOSVersion()
		{
			string theVersion;
			try
			{
				string currentMajorVersionNumber = "10";
				string currentMinorVersionNumber = "0";
				string currentBuildNumber = "0";

				// Major and minor are read as objects and converted with ToString; the build
				// number must come back as a string, otherwise it stays 0.
				object currentMajorvervalue = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentMajorVersionNumber, null);
				object currentMinorvervalue = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentMinorVersionNumber, null);
				string currentBuildNumbervalue = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentBuildNumber, string.Empty) as string;

				if (currentMajorvervalue != null)
				{
					currentMajorVersionNumber = currentMajorvervalue.ToString();
				}
				if (currentMinorvervalue != null)
				{
					currentMinorVersionNumber = currentMinorvervalue.ToString();
				}
				if (!string.IsNullOrEmpty(currentBuildNumbervalue))
				{
					currentBuildNumber = currentBuildNumbervalue;
				}

				// Fallback only when the major value is absent; a missing minor alone keeps its
				// default 0, and a CurrentVersion other than 6.1, 6.2 or 6.3 keeps 10.0.
				if (currentMajorvervalue == null)
				{
					if (Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentVersion, string.Empty) is string version)
					{
						if (!string.IsNullOrEmpty(version))
						{
							if(version.Equals("6.1"))
							{
								currentMajorVersionNumber = "7";
								currentMinorVersionNumber = "0";
							}
							else if(version.Equals("6.2"))
							{
								currentMajorVersionNumber = "8";
								currentMinorVersionNumber = "0";
							}
							else if (version.Equals("6.3"))
							{
								// Example: CurrentVersion 6.3 with build 9600 gives 8.1.9600,
								// build 19045 gives 10.0.19045, and build 22631 gives 11.0.22631;
								// an unparsable build counts as 0 and gives 8.1.
								int.TryParse(currentBuildNumber, out int buildnumber);
								if (buildnumber < 10000)
								{
									currentMajorVersionNumber = "8";
									currentMinorVersionNumber = "1";
								}
								else if(buildnumber < 22000)
								{
									currentMajorVersionNumber = "10";
									currentMinorVersionNumber = "0";
								}
								else
								{
									currentMajorVersionNumber = "11";
									currentMinorVersionNumber = "0";
								}
							}
						}
					}
				}

				theVersion = currentMajorVersionNumber + "." + currentMinorVersionNumber + "." + currentBuildNumber;
			}
			catch (Exception ex)
			{
				Logger.Log(LogSeverity.Warning, "Exception in GetOSVersion: " + ex.Message);
				// Fixed fallback string used if any registry read throws.
				theVersion = "10.0.0000";
			}

			return theVersion;
		}

		/// <summary>
		/// Fills up to 10 characters with the user's two-letter region code from the native geo
		/// calls; on exception it returns whatever was written so far, possibly empty.
		/// </summary>
		private static string GetUsersTwoLetterCountryCode()
		{
			StringBuilder code = new StringBuilder(10);
			try
			{
				int geoId = NativeMethods.GetUserGeoID(GEOCLASS_NATION);
				int lcid = NativeMethods.GetUserDefaultLCID();

				NativeMethods.GetGeoInfo(geoId, GEO_ISO2, code, code.Capacity, lcid);
			}
			catch (Exception ex)
			{
				Logger.Info("Exception occurred in DownloadSubscriptionFile: " + ex.Message);
			}

			return code.ToString();
		}

		#endregion
	}
}
