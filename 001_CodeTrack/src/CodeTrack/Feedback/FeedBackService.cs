/*
 * Queues telemetry (crash reports, usage statistics, tracing info, deep trace sets and user
 * registration) as JSON strings and sends them to a web API on a single long-running background
 * consumer. Each public method enqueues a PendingRequest named after itself through
 * CallerMemberName, and the consumer dispatches it by reflection to the private overload of the
 * same name that takes a PendingRequest and returns bool. Nothing is sent until GetVersion,
 * reached through Init, has set ServiceAvailable and UpdateUser has obtained a numeric user id.
 * After every enqueue and every consumed item, the newest requests are saved to settings, so they
 * are reloaded by the static constructor on the next start.
 */
using CodeTrack.Common;
using CodeTrack.Data;
using CodeTrack.Domain;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace CodeTrack.FeedBack
{
	public static class FeedbackService
	{
		/// <summary>
		/// These auto-reset handles are signalled after each post attempt that gets a response,
		/// whatever its status code. Each Set releases one waiter.
		/// </summary>
		public static EventWaitHandle UsageStatsSent = new EventWaitHandle(false, EventResetMode.AutoReset);
		public static EventWaitHandle TracingInfoSent = new EventWaitHandle(false, EventResetMode.AutoReset);
		public static EventWaitHandle DeepTraceSetsSent = new EventWaitHandle(false, EventResetMode.AutoReset);

		public static string SessionId = "";

		/// <summary>
		/// The cap applies only to the copy persisted in settings. The in-memory queue is not
		/// trimmed.
		/// </summary>
		public const int MAXPENDINGREQUESTS = 20;

		private static BlockingCollection<string> _PendingRequests = new BlockingCollection<string>();
		private static Dictionary<string, MethodInfo> _Methods;
		/// <summary>
		/// This is an unnamed mutex, so it serializes only the snapshot-and-save steps within this
		/// process.
		/// </summary>
		private static Mutex _FeedbackMutex = new Mutex();

		public static bool ServiceAvailable { get; private set; }
		public static string URL { get; private set; }
		public static string ServerURL { get; set; }

		static FeedbackService()
		{
			// The "N" format gives 32 hex digits with no hyphens. The id prefixes crash reports.
			SessionId = Guid.NewGuid().ToString("N");
			ServiceAvailable = false;
			UserIdSet = false;
			EnsureUserId();

			// Only methods with a single PendingRequest parameter and a bool return are kept.
			// Their names must be unique because ToDictionary rejects duplicate keys.
			_Methods = typeof(FeedbackService)
				.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(n => {
					ParameterInfo[] par = n.GetParameters();

					if (par.Length != 1)
					{
						return false;
					}

					if (n.ReturnType != typeof(bool))
					{
						return false;
					}

					return par[0].ParameterType == typeof(PendingRequest);
				})
				.ToDictionary(n => n.Name, n => n);
			foreach (string ser in SettingsManager.PendingFeedBackRequests)
			{
				_PendingRequests.Add(ser);
			}
			Task.Factory.StartNew(HandlePendingRequests, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		private static void HandlePendingRequests()
		{
			foreach (string ser in _PendingRequests.GetConsumingEnumerable())
			{
				// Polls every 50 ms, so the whole queue stays blocked until both the version check
				// and user registration have succeeded.
				while (!ServiceAvailable || !UserIdSet)
				{
					Thread.Sleep(50);
				}

				try
				{
					PendingRequest request = Newtonsoft.Json.JsonConvert.DeserializeObject<PendingRequest>(ser);

					MethodInfo mi;

					if (_Methods.TryGetValue(request.Method, out mi))
					{
						// Each handler increments Retries before trying. A request that keeps
						// failing goes through Retries 1 to 5, and after the fifth failed attempt
						// it is not re-enqueued. Retries survives the JSON round trip because it
						// is a public property.
						bool success = (bool)mi.Invoke(null, new object[] { request });

						if (!success && request.Retries < 5)
						{
							AddPendingRequest(request);
						}
					}
				}
				catch
				{
				}

				_FeedbackMutex.WaitOne();

				try
				{
					// The snapshot no longer contains the item just consumed. With 23 queued
					// items, Skip(3) persists the newest 20.
					List<string> clone = _PendingRequests.ToList();

					if (clone.Count > MAXPENDINGREQUESTS)
					{
						clone = clone.Skip(clone.Count - MAXPENDINGREQUESTS).Take(MAXPENDINGREQUESTS).ToList();
					}

					SettingsManager.PendingFeedBackRequests = clone;
				}
				finally
				{
					_FeedbackMutex.ReleaseMutex();
				}
			}
		}

		public static long UserId { get; private set; }
		public static string UniqueUserId { get; private set; }
		public static bool UserIdSet { get; private set; }

		private static void EnsureUserId()
		{
			// The identity is the fingerprint, machine, domain and user names, and an
			// interactive/console flag, all joined with ';'.
			UniqueUserId = String.Join(";",
				new string[]
				{
					CodeTrack.Feedback.FingerPrint.Value,
					Environment.MachineName,
					Environment.UserDomainName,
					Environment.UserName,
					Environment.UserInteractive ? "interactive" : "console"
				});
		}

		public static string CurrentVersion { get; private set; }

		public static string Init(string version, out string location, out string customMessage, out string customTitle)
		{
			// CurrentVersion is set only after the version check. InitUser runs last, so the
			// registration carries both the version and the email stored in settings; the "as"
			// cast gives null for a non-string setting.
			string newVersion = GetVersion(version, out location, out customMessage, out customTitle);
			CurrentVersion = version;
			string email = SettingsManager.GetValue("Data collection", "Contact info") as string;
			InitUser(email, version);
			return newVersion;
		}

		private static string GetVersion(string version, out string location, out string customMessage, out string customTitle)
		{
			try
			{
				string text = CheckForUpdatesTxt();
				// The API base URL is the second ';'-separated field of the first non-empty line
				// of versions.txt. If that text is null, Split throws, and the outer catch returns
				// the empty result.
				URL = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).First().Split(new char[] { ';' })[1];

				try
				{
					Version curVersion = new Version(version);

					// connect to the web api

					var httpClient = new HttpClient();

					httpClient.BaseAddress = new Uri(URL);
					httpClient.DefaultRequestHeaders.Accept.Clear();
					httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

					HttpResponseMessage resp = httpClient.GetAsync(String.Format("/api/CheckVersions/{0}", curVersion.ToString().Replace('.', '_'))).Result;

					if (resp.IsSuccessStatusCode)
					{
						ServiceAvailable = true;

						text = resp.Content.ReadAsAsync<String>().Result;

						// The first line is skipped and each remaining line is parsed into a
						// CtVersionInfo. The highest version is taken as the latest.
						CtVersionInfo[] versions = text
							.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
							.Skip(1)
							.Select(n => new CtVersionInfo(n)).ToArray();

						CtVersionInfo latesVersion = versions.OrderBy(n => n.Version).Last();
						location = latesVersion.DownloadPath;
						customMessage = latesVersion.CustomMessage;
						customTitle = latesVersion.CustomTitle;
						return latesVersion.Version.ToString();
					}
				}
				catch
				{
				}

				// then try versions.txt

				if (text == null)
				{
					location = "";
					customMessage = null;
					customTitle = null;
					return null;
				}

				// This fallback parses whatever text holds at this point: versions.txt, or the API
				// body if the API call succeeded but parsing it then threw.
				CtVersionInfo[] itms = text
					.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
					.Skip(1)
					.Select(n => new CtVersionInfo(n)).ToArray();

				if (!itms.Any())
				{
					location = "";
					customMessage = null;
					customTitle = null;
					return null;
				}

				CtVersionInfo latest = itms.OrderBy(n => n.Version).Last();
				location = latest.DownloadPath;
				customMessage = latest.CustomMessage;
				customTitle = latest.CustomTitle;
				return latest.Version.ToString();
			}
			catch
			{
			}

			location = "";
			customMessage = null;
			customTitle = null;
			return null;
		}

		public static string CheckForUpdatesTxt()
		{
			try
			{
				var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(ServerURL);

				// Returns null on a non-success status or on any exception, including a null
				// ServerURL.
				HttpResponseMessage resp = httpClient.GetAsync("/versions.txt").Result;

				if (!resp.IsSuccessStatusCode)
				{
					return null;
				}

				string res = resp.Content.ReadAsStringAsync().Result;
				return res;
			}
			catch
			{
			}

			return null;
		}

		public static Donate GetDonate()
		{
			try
			{
				var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(ServerURL);

				HttpResponseMessage resp = httpClient.GetAsync("/donate.txt").Result;

				if (!resp.IsSuccessStatusCode)
				{
					return null;
				}

				string res = resp.Content.ReadAsStringAsync().Result;

				// The donate.txt body is expected to be JSON for a Donate object. Anything that
				// fails to fetch or parse yields null.
				Donate d = Newtonsoft.Json.JsonConvert.DeserializeObject<Donate>(res);
				return d;
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// The parameterless constructor lets Json.NET rebuild queued requests. Because Arguments
		/// is object[], the handlers' casts rely on the deserializer turning each element back into
		/// a string or DateTime.
		/// </summary>
		public class PendingRequest
		{
			public PendingRequest(string method, params object[] args)
			{
				Method = method;
				Arguments = args;
				Retries = 0;
			}

			public PendingRequest()
			{
			}

			public int Retries { get; set; }
			public string Method { get; set; }
			public object[] Arguments { get; set; }
		}

		/// <summary>
		/// CallerMemberName fills in the public caller's name, for example PostTracingInfo, which
		/// is the key the consumer uses to find the private handler.
		/// </summary>
		private static void AddPendingRequest(object[] args, [CallerMemberName] string method = "")
		{
			PendingRequest request = new PendingRequest(method, args);
			AddPendingRequest(request);
		}

		private static void AddPendingRequest(PendingRequest request)
		{
			// The request is enqueued before the persisted snapshot is taken, so the snapshot
			// includes it.
			string ser = Newtonsoft.Json.JsonConvert.SerializeObject(request);
			_PendingRequests.Add(ser);

			_FeedbackMutex.WaitOne();
			try
			{
				List<string> clone = _PendingRequests.ToList();

				if (clone.Count > MAXPENDINGREQUESTS)
				{
					clone = clone.Skip(clone.Count - MAXPENDINGREQUESTS).Take(MAXPENDINGREQUESTS).ToList();
				}

				SettingsManager.PendingFeedBackRequests = clone;
			}
			finally
			{
				_FeedbackMutex.ReleaseMutex();
			}
		}

		private static void InitUser(string email, string version)
		{
			// Registration bypasses the queue. It calls the handler directly every 500 ms until a
			// user id is assigned, and it cannot succeed until ServiceAvailable is true.
			Task.Factory.StartNew(() =>
			{
				PendingRequest request = new PendingRequest("UpdateUser", new object[] { email, version });

				while (!UpdateUser(request))
				{
					Thread.Sleep(500);
				}
			}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		#region report crash

		public static void PostCrashReport(string report, DateTime utcTimestamp)
		{
			try
			{
				// The request is queued only when the "Crash report" setting is true. If that
				// setting is not a bool, the cast throws, the exception is swallowed, and nothing
				// is queued. The report is prefixed like "[sessionId:<id>] text".
				if ((bool)SettingsManager.GetValue("Data collection", "Crash report"))
				{
					AddPendingRequest(new object[] 
					{
						String.Format("[sessionId:{0}] {1}", SessionId, report),
						utcTimestamp 
					});
				}
			}
			catch
			{
			}
		}

		private static bool PostCrashReport(PendingRequest request)
		{
			// This early return does not count as a retry, since Retries is incremented only after
			// it.
			if (!ServiceAvailable || !UserIdSet)
			{
				return false;
			}

			request.Retries++;

			try
			{
				HttpClient httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(URL);
				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				CodeTrack.Feedback.GenericInfo gi = new CodeTrack.Feedback.GenericInfo()
				{
					UserId = UserId,
					Info = (string)request.Arguments[0],
					Timestamp = (DateTime)request.Arguments[1]
				};

				HttpResponseMessage resp = httpClient.PostAsJsonAsync("/api/CrashReports/", gi).Result;
				return resp.IsSuccessStatusCode;
			}
			catch
			{
			}

			return false;
		}

		#endregion

		#region user id

		public static void UpdateUser(string email)
		{
			AddPendingRequest(new object[] { email });
		}

		private static bool UpdateUser(PendingRequest request)
		{
			if (!ServiceAvailable)
			{
				return false;
			}

			try
			{
				HttpClient httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(URL);
				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				// Id is sent as -1. If the server returns -1, no id was assigned and the call
				// reports failure, so registration is tried again.
				User user = new User()
				{
					Id = -1,
					UserId = UniqueUserId,
					Email = (string)request.Arguments[0],
					CurrentVersion = CurrentVersion ?? "0.0.0.0"
				};

				HttpResponseMessage resp = httpClient.PostAsJsonAsync("/api/Users/", user).Result;

				if (resp.IsSuccessStatusCode)
				{
					User ser = resp.Content.ReadAsAsync<User>().Result;

					if (ser.Id == -1)
					{
						return false;
					}

					UserId = ser.Id;
					UserIdSet = true;
					return true;
				}
			}
			catch
			{
			}

			return false;
		}

		#endregion

		#region usage statistics

		public static void PostUsageStatistics(string info, DateTime utcTimestamp)
		{
			AddPendingRequest(new object[]
			{
				info,
				utcTimestamp
			});
		}

		private static bool PostUsageStatistics(PendingRequest request)
		{
			if (!ServiceAvailable || !UserIdSet)
			{
				return false;
			}

			request.Retries++;

			try
			{
				HttpClient httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(URL);
				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				CodeTrack.Feedback.GenericInfo gi = new CodeTrack.Feedback.GenericInfo()
				{
					UserId = UserId,
					Info = (string)request.Arguments[0],
					Timestamp = (DateTime)request.Arguments[1]
				};

				HttpResponseMessage resp = httpClient.PostAsJsonAsync("/api/UsageStats/", gi).Result;
				// The handle is set only when a response arrives. An exception skips it.
				UsageStatsSent.Set();
				return resp.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
			}

			return false;
		}

		#endregion

		#region tracing info

		public static void PostTracingInfo(string info, DateTime utcTimestamp)
		{
			AddPendingRequest(new object[]
			{
				info,
				utcTimestamp
			});
		}

		private static bool PostTracingInfo(PendingRequest request)
		{
			if (!ServiceAvailable || !UserIdSet)
			{
				return false;
			}

			request.Retries++;

			try
			{
				HttpClient httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(URL);
				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				CodeTrack.Feedback.GenericInfo gi = new CodeTrack.Feedback.GenericInfo()
				{
					UserId = UserId,
					Info = (string)request.Arguments[0],
					Timestamp = (DateTime)request.Arguments[1]
				};

				HttpResponseMessage resp = httpClient.PostAsJsonAsync("/api/TracingInfos/", gi).Result;
				TracingInfoSent.Set();
				return resp.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
			}

			return false;
		}

		#endregion

		#region deep trace sets

		public static void PostDeepTraceSets(string info, DateTime utcTimestamp)
		{
			AddPendingRequest(new object[]
			{
				info,
				utcTimestamp
			});
		}

		private static bool PostDeepTraceSets(PendingRequest request)
		{
			if (!ServiceAvailable || !UserIdSet)
			{
				return false;
			}

			request.Retries++;

			try
			{
				HttpClient httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri(URL);
				httpClient.DefaultRequestHeaders.Accept.Clear();
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				CodeTrack.Feedback.GenericInfo gi = new CodeTrack.Feedback.GenericInfo()
				{
					UserId = UserId,
					Info = (string)request.Arguments[0],
					Timestamp = (DateTime)request.Arguments[1]
				};

				HttpResponseMessage resp = httpClient.PostAsJsonAsync("/api/DeepTraceSets/", gi).Result;
				DeepTraceSetsSent.Set();
				return resp.IsSuccessStatusCode;
			}
			catch (Exception ex)
			{
			}

			return false;
		}

		#endregion
	}

	/// <summary>
	/// Carries the location, version, message and title of an available update.
	/// </summary>
	public class NewVersionInfo
	{
		#region Properties

		public string Location { get; set; }

		public string Version { get; set; }

		public string Message { get; set; }

		public string Title { get; set; }

		#endregion
	}

	#region data structures

	/// <summary>
	/// This is the user record posted to and returned by the Users endpoint. Id -1 means no id has
	/// been assigned.
	/// </summary>
	public class User
	{
		public string UserId { get; set; }

		public string Email { get; set; }

		public Int64 Id { get; set; }

		public string CurrentVersion { get; set; }
	}	

	#endregion
}
