/*
 * Builds telemetry reports and story entries and sends them, along with file attachments, to
 * collector endpoints taken from the policy. CreateStoryEntry makes the base entry, and
 * CreateStoryEvent and CreateAttachmentMetadata wrap it. CreateTelemetryPayload gathers the events
 * and attachments of the default session and the other sessions into one report, which
 * UploadTelemetryAsync serializes, gzips, signs and POSTs. An attachment first goes through
 * GetDirectUploadParamsAsync, which asks the service for presigned URLs and splits the file into
 * byte ranges. It then goes through UploadAttachmentPayload, which PUTs those ranges in parallel
 * with retries and, for a multipart upload, calls CompleteMultipartDirectUploadAsync. All four
 * service POSTs follow one pattern: JSON, gzip, an HMAC over a fresh post id, the telemetry id and
 * the user agent, and a set of X-Intel-Telemetry headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;

namespace Intel
{
	/// <summary>
	/// Provides various functions used by Intel Telemetry SDK.
	/// All functions in this class are static.
	/// </summary>
	internal static class TelemetryCommon
	{
		#region Constructor
		#endregion
		#region Constants
		public static readonly string SDKVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		private static readonly string UserAgent = "telemetry/" + SDKVersion + ";dotnet";
		/// <summary>
		/// 5 * 1024 * 1024 = 5,242,880 bytes. It decides when the multipart URL is used and is the
		/// smallest chunk a multipart split may produce, matching the S3 rule that every part
		/// except the last be at least 5 MB.
		/// </summary>
		private static readonly UInt64 Multipart_S3Upload_Minimum_Size = 5 * 1024 * 1024; // 5 MB
		#endregion
		#region Enums
		/// <summary>
		/// Kinds of story entry; CreateStoryEntry maps them to the wire codes "beg", "evt", "end"
		/// and "atc" and throws for any other value.
		/// </summary>
		internal enum StoryEntryType
		{
			SessionStart = 0,
			Event,
			SessionEnd,
			Attach,
		}
		#endregion
		#region Member Variables
		#endregion
		#region Member Functions
		// Make sure the specified StoreFolder exists, else use alternatives.
		internal static void ValidateStoreFolder(ref TelemetryConfig config)
		{
			// If the specified StoreFolder does not exist, create it
			if (!string.IsNullOrEmpty(config.StoreFolder))
			{
				// With a null or empty StoreFolder nothing is created, Directory.Exists below is
				// false, and the fallback chain runs.
				System.IO.Directory.CreateDirectory(config.StoreFolder);
			}
			// If the specified StoreFolder does not exist, or cannot be created, use an alternative
			if (!System.IO.Directory.Exists(config.StoreFolder))
			{
				// If LocalAppData exists, use it as StoreFolder path
				config.StoreFolder = Environment.GetEnvironmentVariable("LOCALAPPDATA");
				// If LocalAppData doesn't exist
				if (string.IsNullOrEmpty(config.StoreFolder) || !System.IO.Directory.Exists(config.StoreFolder))
				{
					// If HOME exists, use it as StoreFolder path
					config.StoreFolder = Environment.GetEnvironmentVariable("HOME");
				}
				// If HOME also does not exist
				if (string.IsNullOrEmpty(config.StoreFolder) || !System.IO.Directory.Exists(config.StoreFolder))
				{
					// Use PWD as StoreFolder path
					config.StoreFolder = Environment.CurrentDirectory;
				}
				// Create a subdirectory within the StoreFolder path
				config.StoreFolder = Path.Combine(config.StoreFolder, "Intel Telemetry");
				// Only the fallback path gets the "Intel Telemetry" subfolder; a caller-given
				// folder that exists is used as is. For example, with LOCALAPPDATA unset and HOME
				// set, the store becomes HOME joined with "Intel Telemetry".
				System.IO.Directory.CreateDirectory(config.StoreFolder);
			}
		}
		/// <summary>
		/// Reads TelemetryOptions from a JSON string. Empty input and JSON that fails to parse both
		/// give an object whose device and user id types are TelemetryOptions.IdTypeDefault, so
		/// those cases produce defaults rather than an exception.
		/// </summary>
		internal static TelemetryOptions ParseTelemetryOptions(string options)
		{
			if (string.IsNullOrEmpty(options))
			{
				return new TelemetryOptions { PostDeviceIdType = TelemetryOptions.IdTypeDefault, PostUserIdType = TelemetryOptions.IdTypeDefault };
			}
			// UseSimpleDictionaryFormat lets dictionary members appear as plain JSON objects
			// ({"k":"v"}) instead of arrays of key/value pairs.
			var serializer = new DataContractJsonSerializer(typeof(TelemetryOptions), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
			var stream = new MemoryStream(Encoding.UTF8.GetBytes(options));
			try
			{
				return serializer.ReadObject(stream) as TelemetryOptions;
			}
			catch (Exception e)
			{
				Trace.TraceError($"Caught Exception: {e}");
				return new TelemetryOptions { PostDeviceIdType = TelemetryOptions.IdTypeDefault, PostUserIdType = TelemetryOptions.IdTypeDefault };
			}
			finally
			{
				// Runs on both the parsed and the fallback path, so the stream is always closed.
				stream.Close();
			}
		}
		// Create StoryEntry object for an event.
		internal static TelemetryPayload.Report.StoryEntry CreateStoryEntry(DateTime timestamp, StoryEntryType entryType = StoryEntryType.Event, string name = null, Dictionary<string, string> segments = null)
		{
			// Maps the entry type to its wire code; an out-of-range enum value, such as a cast
			// integer 7, throws ArgumentException instead of returning null.
			string eventType;
			if (entryType == StoryEntryType.Event)
				eventType = "evt";
			else if (entryType == StoryEntryType.SessionStart)
				eventType = "beg";
			else if (entryType == StoryEntryType.SessionEnd)
				eventType = "end";
			else if (entryType == StoryEntryType.Attach)
				eventType = "atc";
			else
				throw new ArgumentException("Invalid value", "StoryEntryType");
			// A null or empty name is allowed here, as for session start and end entries; only a
			// non-empty name is checked, and an invalid one gives null rather than an exception.
			if (!string.IsNullOrEmpty(name) && !Utils.IsValidStoryEntryName(name))
			{
				Trace.TraceError("event name invalid");
				return null;
			}
			var storyEntry = new TelemetryPayload.Report.StoryEntry
			{
				EventType = eventType
			};
			// new DateTimeOffset(DateTime) takes the offset from DateTime.Kind: Utc gives zero,
			// while Local and Unspecified use the local zone. The stored value is whole seconds
			// since the Unix epoch, so a Utc value 90.7 seconds after the epoch becomes 90.
			DateTimeOffset timestampDTO = new DateTimeOffset(timestamp);
			timestampDTO = new DateTimeOffset(timestampDTO.UtcDateTime);
			storyEntry.Timestamp = timestampDTO.ToUnixTimeSeconds();
			storyEntry.Name = name;
			storyEntry.EventDictionary = segments;

			return storyEntry;
		}
		/// <summary>
		/// Unlike CreateStoryEntry, an event requires a non-empty, valid name and a count of at
		/// least 1; each failed check is traced and returns null. Sum is not checked and defaults
		/// to 0.
		/// </summary>
		internal static TelemetryPayload.Report.StoryEvent CreateStoryEvent(DateTime timestamp, string name, uint count = 1, double sum = 0, Dictionary<string, string> segments = null)
		{
			// validate name
			if (string.IsNullOrEmpty(name))
			{
				Trace.TraceError("event name is null or empty.");
				return null;
			}
			if (!Utils.IsValidStoryEntryName(name))
			{
				Trace.TraceError("event name invalid");
				return null;
			}
			if (count < 1)
			{
				Trace.TraceError("invalid event count: {0}", count);
				return null;
			}
			var storyEntry = CreateStoryEntry(timestamp, StoryEntryType.Event, name, segments);
			if (storyEntry == null)
			{
				Trace.TraceError("null StoryEntry");
				return null;
			}
			// Builds the event from the base entry, then sets Count and Sum on it.
			return new TelemetryPayload.Report.StoryEvent(storyEntry)
			{
				Count = count,
				Sum = sum
			};
		}
		/// <summary>
		/// Both telemetryId and guid must pass Utils.IsValidGuid, and name must be non-empty and
		/// valid; any failure is traced and returns null.
		/// </summary>
		internal static AttachmentMetadata CreateAttachmentMetadata(DateTime timestamp, string telemetryId, string name, string guid, UInt64 size, Dictionary<string, string> segments = null)
		{
			if (!Utils.IsValidGuid(telemetryId))
			{
				Trace.TraceError("telemetryId is invalid Guid");
				return null;
			}
			// validate name
			if (string.IsNullOrEmpty(name))
			{
				Trace.TraceError("event name is null or empty.");
				return null;
			}
			if (!Utils.IsValidStoryEntryName(name))
			{
				Trace.TraceError("event name invalid");
				return null;
			}
			if (!Utils.IsValidGuid(guid))
			{
				Trace.TraceError("bad-formatted guid: {0}", guid);
				return null;
			}
			var storyEntry = CreateStoryEntry(timestamp, StoryEntryType.Attach, name, segments);
			if (storyEntry == null)
			{
				Trace.TraceError("null StoryEntry");
				return null;
			}
			// ContentEncoding falls back to "raw" when segments is null or lacks the
			// content-encoding key; Extension stays unset in the same case.
			TelemetryPayload.Report.StoryAttachment storyAttachment = new TelemetryPayload.Report.StoryAttachment(storyEntry)
			{
				Guid = guid,
				Size = size,
				ContentEncoding = (segments != null && segments.ContainsKey(Telemetry.Attachment_Dictionary_Key_ContentEncoding)) ? segments[Telemetry.Attachment_Dictionary_Key_ContentEncoding] : "raw"
			};
			if (segments != null && segments.ContainsKey(Telemetry.Attachment_Dictionary_Key_FileExtension))
			{
				storyAttachment.Extension = segments[Telemetry.Attachment_Dictionary_Key_FileExtension];
			}
			// Each call gets its own lowercase post id, so two calls for the same file produce
			// different PostID values.
			return new AttachmentMetadata
			{
				PostID = Guid.NewGuid().ToString().ToLowerInvariant(),
				TelemetryID = telemetryId,
				Attachment = storyAttachment
			};
		}
		/// <summary>
		/// Collects everything pending into one payload holding a single report. report.Stories is
		/// a list of lists: the default session's entries come first, then one list per other
		/// session, and a session with no events and no attachments adds nothing.
		/// </summary>
		internal static TelemetryPayload CreateTelemetryPayload(Telemetry telemetry, bool flushAll)
		{
			if (telemetry == null)
			{
				Trace.TraceError("telemetry is null.");
				return null;
			}
			// The tuple gives the device id in Item1 and its source in Item2; the kind of id used
			// comes from the parsed telemetry options.
			var deviceId = Utils.GetDeviceId(telemetry.telemetryPolicy.telemetryConfig.StoreFolder, telemetry.telemetryOptions.GetPostDeviceIdType());
			TelemetryPayload payload = new TelemetryPayload
			{
				PostID = Guid.NewGuid().ToString()?.ToLowerInvariant(),
				TelemetryID = telemetry.telemetryPolicy.telemetryConfig.TelemetryId?.ToLowerInvariant(),
				DeviceID = deviceId.Item1,
				DeviceIDSource = deviceId.Item2
			};
			var sdkEnvironment = TelemetryEnvironment.GetEnvInformation();
			sdkEnvironment.SdkVersion = SDKVersion;
			sdkEnvironment.AppVersion = telemetry.telemetryPolicy.telemetryConfig.AppVersion;
			if (telemetry.telemetryPolicy.telemetryConfig.Segments != null)
			{
				// Config segments replace the environment dictionary only when present; otherwise
				// whatever GetEnvInformation filled in stays.
				sdkEnvironment.EnvDictionary = telemetry.telemetryPolicy.telemetryConfig.Segments;
			}
			var report = new TelemetryPayload.Report
			{
				UserID = Utils.GetUserId(telemetry.telemetryPolicy.telemetryConfig.StoreFolder, telemetry.telemetryOptions.GetPostUserIdType()),
				Environment = sdkEnvironment
			};
			// The default session is ended on every call, while the other sessions are ended only
			// when flushAll is true. Its events are copied into a new list, so the report holds a
			// snapshot rather than the live collection.
			telemetry.defaultSession.EndSession();
			var stories = new List<TelemetryPayload.Report.StoryEntry>(telemetry.defaultSession.SessionEvents);
			// NOTE: a bit parpanoid, don't let the default session to modify its session attachments
			lock (telemetry.defaultSession.attachmentsLock)
			{
				// Attachments follow the events, and each dictionary key supplies its
				// StoryAttachment; the dictionary values are not read here.
				foreach (var attachment in telemetry.defaultSession.SessionAttachments) {
					stories.Add(attachment.Key.Attachment);
				}
			}
			if (stories.Count > 0)
			{
				report.Stories.Add(stories);
			}
			// NOTE: a bit parpanoid, sessions might be created by different threads in parallel
			lock (telemetry.sessionsLock)
			{
				// Holding sessionsLock keeps the collection from changing during enumeration. Each
				// session's attachmentsLock is taken inside it, so the lock order is always
				// sessionsLock, then attachmentsLock.
				foreach (var session in telemetry.sessions)
				{
					if (flushAll)
					{
						session.EndSession();
					}
					List<TelemetryPayload.Report.StoryEntry> sessionStories = new List<TelemetryPayload.Report.StoryEntry>(session.SessionEvents);
					// NOTE: a bit parpanoid, don't let the sessions to modify their session attachments
					lock (session.attachmentsLock)
					{
						foreach (var attachment in session.SessionAttachments) {
							sessionStories.Add(attachment.Key.Attachment);
						}
					}
					if (sessionStories != null && sessionStories.Count > 0)
					{
						report.Stories.Add(sessionStories);
					}
				}
			}
			payload.Reports.Add(report);
			return payload;
		}
		/// <summary>
		/// Returns (success, response body). A null argument, a serialization or gzip failure, an
		/// empty signature or a bad collector URL each give (false, null) without sending any
		/// request.
		/// </summary>
		internal static async Task<(bool, string)> UploadTelemetryAsync(Telemetry telemetry, TelemetryPayload payload)
		{
			if (telemetry == null)
			{
				Trace.TraceError("telemetry is null");
				return (false, null);
			}
			if (payload == null)
			{
				Trace.TraceError("payload is null");
				return (false, null);
			}
			string payloadJson = Utils.SerializeObjectToJson(payload);
			if (string.IsNullOrWhiteSpace(payloadJson))
			{
				Trace.TraceError("failed to serialize telemetry payload");
				return (false, null);
			}
			var payloadDataGzip = await Utils.GZipStringAsync(payloadJson);
			if (payloadDataGzip == null)
			{
				Trace.TraceError("failed to compress telemetry payload");
				return (false, null);
			}
			// This post id is new and is not payload.PostID; the same value is signed and sent in
			// X-Intel-Telemetry-Pid, so the header and the signature match.
			string postId = Guid.NewGuid().ToString()?.ToLowerInvariant();
			// The HMAC input is the text postId + TelemetryId + UserAgent together with the
			// gzipped bytes, so the body that gets signed is the compressed one that is sent.
			var authSignature = Utils.GetHMAC(postId + telemetry.telemetryPolicy.telemetryConfig.TelemetryId + UserAgent, payloadDataGzip);
			if (string.IsNullOrWhiteSpace(authSignature))
			{
				Trace.TraceError("failed to generate hash for telemetry payload");
				return (false, null);
			}
			// The Utc header holds UTC seconds taken when the headers are built and is not part of
			// the signed text.
			var customHeaders = new Dictionary<string, string> {
			{ "Accept", "application/json" },
			{ "User-Agent", UserAgent },
			{ "X-Intel-Telemetry-Utc", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
			{ "X-Intel-Telemetry-Pid", postId },
			{ "X-Intel-Telemetry-Tid", telemetry.telemetryPolicy.telemetryConfig.TelemetryId },
			{ "X-Intel-Telemetry-Sig", authSignature }};
			string url = telemetry.telemetryPolicy.GetEventUrl();
			// Only an absolute, well-formed URI passes; a relative path such as "/events" is
			// rejected here.
			if (url == null || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
			{
				Trace.TraceError("flush aborted: invalid collector uri");
				return (false, null);
			}
			Trace.TraceInformation("http POST to {0}: {1} bytes", url, payloadDataGzip.Count<byte>());
			IHTTPRestClient httpClient = new HTTPRestClient(telemetry.telemetryPolicy.telemetryConfig.InternetProxy);
			// Each call makes its own client, using the configured proxy and the policy's
			// authority whitelist.
			httpClient.Whitelist = telemetry.telemetryPolicy.GetAuthorityWhitelist();
			(var httpSucceeded, var responseContent, var responseHeaders) = await
					httpClient.HttpSendAsync(HttpMethod.Post, url, payloadDataGzip, "application/json", true, customHeaders);
			// Response headers are dropped; only the success flag and the body reach the caller.
			return (httpSucceeded, responseContent);
		}
		/// <summary>
		/// Uploads attachments one after another and returns (attempted, succeeded); for example,
		/// three files with one failure give (3, 2).
		/// </summary>
		internal static async Task<(Int32, Int32)> UploadAttachmentsAsync(Telemetry telemetry, List<KeyValuePair<AttachmentMetadata, string>> attachments)
		{
			if (telemetry == null)
			{
				Trace.TraceError("telemetry is null.");
				return (0, 0);
			}
			if (attachments == null)
			{
				Trace.TraceError("attachments is null.");
				return (0, 0);
			}
			Int32 uploads = 0;
			foreach (var attachment in attachments)
			{
				// get upload parameters for the attachment
				var duParams = await GetDirectUploadParamsAsync(telemetry.telemetryPolicy, attachment.Key);
				(var succeeded, duParams) = await UploadAttachmentPayloadAsync(telemetry.telemetryPolicy, attachment.Value, duParams,
															telemetry.telemetryOptions.AttachmentUploadWorkerThreadsCount, telemetry.telemetryOptions.SseKmsKeyId);
				// A null from GetDirectUploadParamsAsync makes UploadAttachmentPayload return
				// false, so that file simply counts as not uploaded.
				Trace.TraceInformation("Upload file '{0}': {1}", attachment.Value, succeeded);
				if (succeeded)
				{
					uploads++;
				}
			}
			return (attachments.Count, uploads);
		}
		/// <summary>
		/// Asks the service for presigned upload URLs for one attachment and turns the answer into
		/// DirectUploadParams, with one ChunkInfo per URL carrying its byte offset and size. Any
		/// failure is traced and returns null.
		/// </summary>
		internal static async Task<DirectUploadParams> GetDirectUploadParamsAsync(Policy policy, AttachmentMetadata metadata)
		{
			if (policy == null)
			{
				Trace.TraceError("policy is null");
				return null;
			}
			if (metadata == null)
			{
				Trace.TraceError("metadata is null");
				return null;
			}
			IHTTPRestClient httpClient = new HTTPRestClient(policy.telemetryConfig.InternetProxy);
			httpClient.Whitelist = policy.GetAuthorityWhitelist();
			string metadataJson = Utils.SerializeObjectToJson(metadata);
			if (string.IsNullOrWhiteSpace(metadataJson))
			{
				Trace.TraceError("failed to serialize attachment metadata payload");
				return null;
			}
			var metadataDataGzip = await Utils.GZipStringAsync(metadataJson);
			if (metadataDataGzip == null)
			{
				Trace.TraceError("failed to compress attachment metadata payload");
				return null;
			}
			string postId = Guid.NewGuid().ToString()?.ToLowerInvariant();
			var authSignature = Utils.GetHMAC(postId + policy.telemetryConfig.TelemetryId + UserAgent, metadataDataGzip);
			if (string.IsNullOrWhiteSpace(authSignature))
			{
				Trace.TraceError("failed to generate hash for attachment metadata payload");
				return null;
			}
			var customHeaders = new Dictionary<string, string> {
			{ "Accept", "application/json" },
			{ "User-Agent", UserAgent },
			{ "X-Intel-Telemetry-Utc", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
			{ "X-Intel-Telemetry-Pid", postId },
			{ "X-Intel-Telemetry-Tid", policy.telemetryConfig.TelemetryId },
			{ "X-Intel-Telemetry-Sig", authSignature }};
			// The policy's direct-upload URL map is read by key: "s" is the default here, "m" is
			// the alternative below, and "c" and "a" are used by the completion and abort calls.
			var urls = policy.GetDirectUploadUrls();
			if (urls == null || urls.Count == 0)
			{
				Trace.TraceError("failed to get direct upload urls");
				return null;
			}
			string url = urls["s"];
			// The "m" URL is chosen only if it is set and the file is at least 5,242,880 bytes. A
			// 5,242,880-byte file uses "m", while a 5,242,879-byte file stays on "s".
			if (!string.IsNullOrEmpty(urls["m"]) && metadata.Attachment.Size >= Multipart_S3Upload_Minimum_Size)
			{
				url = urls["m"];
			}
			if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
			{
				Trace.TraceError("invalid uri for pre-signed url request");
				return null;
			}
			Trace.TraceInformation("http POST to {0}: {1} bytes", url, metadataDataGzip.Count<byte>());
			(var httpSucceeded, var responseContent, var responseHeaders) = await
					httpClient.HttpSendAsync(HttpMethod.Post, url, metadataDataGzip, "application/json", true, customHeaders);
			if (!httpSucceeded)
			{
				Trace.TraceError("http POST failed");
				return null;
			}
			Trace.TraceInformation("http POST succeeded. response: {0}", responseContent);
			if (string.IsNullOrEmpty(responseContent))
			{
				Trace.TraceError("invalid response");
				return null;
			}
			var presignedUrlResponse = new PresignedUrlResponse();
			// A response that cannot be parsed, or that sets ErrorOccurred, ends the call with
			// null.
			if (!Utils.DeserializeJsonToObject(responseContent, ref presignedUrlResponse) || presignedUrlResponse.ErrorOccurred)
			{
				Trace.TraceError("failed to parse response");
				return null;
			}
			Trace.TraceInformation("error: {0}", presignedUrlResponse.ErrorOccurred);
			if (!string.IsNullOrEmpty(presignedUrlResponse.Id))
			{
				Trace.TraceInformation("id: {0}", presignedUrlResponse.Id);
			}
			if (!string.IsNullOrEmpty(presignedUrlResponse.Url))
			{
				Trace.TraceInformation("url: {0}", presignedUrlResponse.Url);
			}
			if (presignedUrlResponse.Urls != null && presignedUrlResponse.Urls.Count > 0)
			{
				foreach (string presignedUrl in presignedUrlResponse.Urls)
				{
					Trace.TraceInformation("url: {0}", presignedUrl);
				}
			}
			Trace.TraceInformation("bucket: {0}", presignedUrlResponse.Bucket);
			Trace.TraceInformation("path: {0}", presignedUrlResponse.Path);
			Trace.TraceInformation("expires: {0}", presignedUrlResponse.Expires);
			// These two checks enforce one of two response shapes. Without an Id, the response
			// must carry a Url and no Urls list; with an Id, it must carry a non-empty Urls list
			// and no Url. Either way at least one chunk follows, so the division below never
			// divides by zero.
			if (string.IsNullOrEmpty(presignedUrlResponse.Id))
			{
				if (string.IsNullOrEmpty(presignedUrlResponse.Url) || (presignedUrlResponse.Urls != null && presignedUrlResponse.Urls.Count > 0))
				{
					Trace.TraceError("unexpected response for single-part presigned url");
					return null;
				}
			}
			if (!string.IsNullOrEmpty(presignedUrlResponse.Id))
			{
				if (!string.IsNullOrEmpty(presignedUrlResponse.Url) || presignedUrlResponse.Urls == null || presignedUrlResponse.Urls.Count == 0)
				{
					Trace.TraceError("unexpected response for multi-part presigned url");
					return null;
				}
			}
			// Id stays empty for a single-part upload, and UploadAttachmentPayload relies on that
			// to skip the completion request.
			var duParams = new DirectUploadParams
			{
				Id = presignedUrlResponse.Id,
				S3Bucket = presignedUrlResponse.Bucket,
				S3Path = presignedUrlResponse.Path,
				Expiration = presignedUrlResponse.Expires
			};
			// A single-part response gives one chunk from Url; a multipart response gives one
			// chunk per entry of Urls, in the order received, which is also the order of ETags
			// sent on completion.
			if (!string.IsNullOrEmpty(presignedUrlResponse.Url))
			{
				duParams.Chunks.Add(new DirectUploadParams.ChunkInfo { PresignedUrl = presignedUrlResponse.Url });
			}
			if (presignedUrlResponse.Urls != null)
			{
				foreach (string presignedUrl in presignedUrlResponse.Urls)
				{
					duParams.Chunks.Add(new DirectUploadParams.ChunkInfo { PresignedUrl = presignedUrl });
				}
			}
			// calculate chunk offset and size
			int chunkCount = duParams.Chunks.Count;
			// This is integer division, and the remainder goes to the last chunk below. For
			// example, 16,000,001 bytes over 3 URLs give a chunkSize of 5,333,333 and offsets 0,
			// 5,333,333 and 10,666,666.
			UInt64 chunkSize = metadata.Attachment.Size / (UInt64)chunkCount;
			// Only a multipart split is held to the 5 MB minimum; a single chunk may be any size.
			if (chunkCount > 1 && chunkSize < Multipart_S3Upload_Minimum_Size)
			{
				Trace.TraceError("chunk size too small for multi-part S3 upload");
				return null;
			}
			for (int i = 0; i < chunkCount; i++)
			{
				duParams.Chunks[i].Offset = (UInt64)(i) * chunkSize;
				duParams.Chunks[i].Size = chunkSize;
			}
			// size of the last chunk has to account for the 'remainder' of file size/ chunk size
			if (chunkCount > 1)
			{
				// The last size is the total minus where the previous chunk ends: 16,000,001 -
				// (5,333,333 + 5,333,333) = 5,333,335, so the chunks cover the file exactly.
				duParams.Chunks[chunkCount - 1].Size = metadata.Attachment.Size - (duParams.Chunks[chunkCount - 2].Offset + duParams.Chunks[chunkCount - 2].Size);
			}
			return duParams;
		}
		/// <summary>
		/// Reads one chunk's byte range from the file, PUTs it to its presigned URL, and on success
		/// returns the same ChunkInfo with ETag set. On failure it returns null; the HTTP-failure
		/// and mismatch paths also clear ETag so that the retry loop sends the chunk again.
		/// </summary>
		internal static async Task<DirectUploadParams.ChunkInfo> UploadChunkAsync(string file, DirectUploadParams.ChunkInfo chunkInfo, string proxy, string sseKmsKeyId = null)
		{
			if (!File.Exists(file))
			{
				Trace.TraceError("file not found: '{0}'", file);
				return null;
			}
			if (chunkInfo == null)
			{
				Trace.TraceError("chunkInfo is null");
				return null;
			}
			IHTTPRestClient httpClient = new HTTPRestClient(proxy);
			// The buffer is exactly the chunk size, and a short read counts as a failure instead
			// of sending a partial chunk.
			byte[] data = new byte[chunkInfo.Size];
			using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				stream.Seek((Int64)chunkInfo.Offset, SeekOrigin.Begin);
				if (await stream.ReadAsync(data, 0, (Int32)chunkInfo.Size) != (Int32)chunkInfo.Size)
				{
					Trace.TraceError("failed to read whole chunk from the file");
					return null;
				}
			}
			// The expected ETag is the quoted hex MD5 of the chunk, which is the form S3 returns
			// for a plain single PUT, so it can be compared directly with the response header.
			chunkInfo.ETag = "\"" + Utils.GetMD5Hash(data) + "\"";
			Trace.TraceInformation("expected eTag: {0}", chunkInfo.ETag);
			// These PUTs go to a presigned URL, so they carry none of the signed X-Intel-Telemetry
			// headers.
			var customHeaders = new Dictionary<string, string> {
			{ "Accept", "application/json" },
			{ "User-Agent", UserAgent }};
			// use SSE-KMS if key Id was provided
			if (!string.IsNullOrEmpty(sseKmsKeyId))
			{
				// add headers for server side encryption with KMS key
				customHeaders.Add("x-amz-server-side-encryption", "aws:kms");
				customHeaders.Add("x-amz-server-side-encryption-aws-kms-key-id", sseKmsKeyId);
			}
			Trace.TraceInformation("http PUT to {0}: {1} bytes", chunkInfo.PresignedUrl, data.Count<byte>());
			(var httpSucceeded, var responseContent, var responseHeaders) = await
									httpClient.HttpSendAsync(HttpMethod.Put, chunkInfo.PresignedUrl, data, "application/octet-stream", false, customHeaders);
			if (!httpSucceeded)
			{
				Trace.TraceError("http PUT failed");
				// The chunk goes back in the queue: only an uploaded chunk keeps its ETag.
				chunkInfo.ETag = string.Empty;
				return null;
			}
			Trace.TraceInformation("http PUT succeeded. response: {0}", string.IsNullOrEmpty(responseContent) ? "<none>" : responseContent);
			Trace.TraceInformation("actual eTag: {0}", responseHeaders.ETag.Tag);
			// workaround for S3 response eTag mangling when SSE-KMS is used
			if (chunkInfo.ETag != responseHeaders.ETag.Tag)
			{
				// check if the response included SSE-KMS headers
				if (!responseHeaders.TryGetValues("X-Amz-Server-Side-Encryption", out var sseValues) || sseValues.Count() == 0)
				{
					Trace.TraceError("eTag mismatch");
					chunkInfo.ETag = string.Empty;
					return null;
				}
				else
				{
					// With SSE-KMS, S3's ETag is not the MD5 of the data, so the server's value is
					// kept instead; that value is the one the multipart completion must list.
					chunkInfo.ETag = responseHeaders.ETag.Tag;
				}
			}
			return chunkInfo;
		}
		/// <summary>
		/// Sends the Id, bucket, path and the ETags of all chunks, in chunk order, to the "c" URL,
		/// signed like the other POSTs. Returns true whenever that POST succeeds.
		/// </summary>
		internal static async Task<bool> CompleteMultipartDirectUploadAsync(Policy policy, DirectUploadParams duParams)
		{
			if (policy == null)
			{
				Trace.TraceError("policy is null");
				return false;
			}
			if (duParams == null)
			{
				Trace.TraceError("duParams is null");
				return false;
			}
			IHTTPRestClient httpClient = new HTTPRestClient(policy.telemetryConfig.InternetProxy);
			httpClient.Whitelist = policy.GetAuthorityWhitelist();
			var completionRequest = new CompleteMultipartDirectUploadRequestPayload
			{
				Id = duParams.Id,
				S3Bucket = duParams.S3Bucket,
				S3Path = duParams.S3Path
			};
			foreach (DirectUploadParams.ChunkInfo chunk in duParams.Chunks)
			{
				completionRequest.ETags.Add(chunk.ETag);
			}
			string completionRequestJson = Utils.SerializeObjectToJson(completionRequest);
			if (string.IsNullOrWhiteSpace(completionRequestJson))
			{
				Trace.TraceError("failed to serialize CompleteMultipartDirectUpload payload");
				return false;
			}
			var payloadDataGzip = await Utils.GZipStringAsync(completionRequestJson);
			if (payloadDataGzip == null)
			{
				Trace.TraceError("failed to compress CompleteMultipartDirectUpload payload");
				return false;
			}
			string postId = Guid.NewGuid().ToString()?.ToLowerInvariant();
			var authSignature = Utils.GetHMAC(postId + policy.telemetryConfig.TelemetryId + UserAgent, payloadDataGzip);
			if (string.IsNullOrWhiteSpace(authSignature))
			{
				Trace.TraceError("failed to generate hash for CompleteMultipartDirectUpload payload");
				return false;
			}
			var customHeaders = new Dictionary<string, string> {
			{ "Accept", "application/json" },
			{ "User-Agent", UserAgent },
			{ "X-Intel-Telemetry-Utc", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
			{ "X-Intel-Telemetry-Pid", postId },
			{ "X-Intel-Telemetry-Tid", policy.telemetryConfig.TelemetryId },
			{ "X-Intel-Telemetry-Sig", authSignature }};
			var urls = policy.GetDirectUploadUrls();
			if (urls == null || urls.Count == 0)
			{
				Trace.TraceError("failed to get direct upload urls");
				return false;
			}
			string url = urls["c"];
			if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
			{
				Trace.TraceError("invalid uri for CompleteMultipartDirectUpload request");
				return false;
			}
			Trace.TraceInformation("http POST to {0}: {1} bytes", url, payloadDataGzip.Count<byte>());
			(var httpSucceeded, var responseContent, var responseHeaders) = await
									httpClient.HttpSendAsync(HttpMethod.Post, url, payloadDataGzip, "application/json", true, customHeaders);
			if (!httpSucceeded)
			{
				Trace.TraceError("http POST failed");
				return false;
			}
			Trace.TraceInformation("http POST succeeded. response: {0}", responseContent);
			// Builds the expected multipart ETag. The chunk ETags are stripped of quotes and
			// joined, turned into bytes by Utils.StringToByteArray, and hashed with MD5; the
			// result is suffixed with "-" and the part count, e.g. "-3" for three chunks.
			var bufferList = string.Empty;
			char[] charsToTrim = { '\"' };
			foreach (DirectUploadParams.ChunkInfo chunk in duParams.Chunks)
			{
				bufferList += chunk.ETag.Trim(charsToTrim);
			}
			string expectedETag = "\"" + Utils.GetMD5Hash(Utils.StringToByteArray(bufferList)) + "-" + duParams.Chunks.Count.ToString() + "\"";
			Trace.TraceInformation("expected eTag: {0}", expectedETag);
			Trace.TraceInformation("actual eTag: {0}", responseHeaders.ETag.Tag);
			// A mismatch only logs a warning and does not change the result, which is already true
			// once the POST has succeeded.
			if (expectedETag != responseHeaders.ETag.Tag)
			{
				Trace.TraceWarning("!!! eTag mismatch !!!");
			}
			return true;
		}
		/// <summary>
		/// Uses the same signed POST pattern with the "a" URL, sending only the Id, bucket and
		/// path. True means the POST succeeded; the response body is only logged.
		/// </summary>
		internal static async Task<bool> AbortMultipartDirectUploadAsync(Policy policy, DirectUploadParams duParams)
		{
			if (policy == null)
			{
				Trace.TraceError("policy is null");
				return false;
			}
			if (duParams == null)
			{
				Trace.TraceError("duParams is null");
				return false;
			}
			IHTTPRestClient httpClient = new HTTPRestClient(policy.telemetryConfig.InternetProxy);
			httpClient.Whitelist = policy.GetAuthorityWhitelist();
			var abortionRequest = new AbortMultipartDirectUploadRequestPayload
			{
				Id = duParams.Id,
				S3Bucket = duParams.S3Bucket,
				S3Path = duParams.S3Path
			};
			string abortionRequestJson = Utils.SerializeObjectToJson(abortionRequest);
			if (string.IsNullOrWhiteSpace(abortionRequestJson))
			{
				Trace.TraceError("failed to serialize AbortMultipartDirectUpload payload");
				return false;
			}
			var payloadDataGzip = await Utils.GZipStringAsync(abortionRequestJson);
			if (payloadDataGzip == null)
			{
				Trace.TraceError("failed to compress AbortMultipartDirectUpload payload");
				return false;
			}
			string postId = Guid.NewGuid().ToString()?.ToLowerInvariant();
			var authSignature = Utils.GetHMAC(postId + policy.telemetryConfig.TelemetryId + UserAgent, payloadDataGzip);
			if (string.IsNullOrWhiteSpace(authSignature))
			{
				Trace.TraceError("failed to generate hash for AbortMultipartDirectUpload payload");
				return false;
			}
			var customHeaders = new Dictionary<string, string> {
			{ "Accept", "application/json" },
			{ "User-Agent", UserAgent },
			{ "X-Intel-Telemetry-Utc", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
			{ "X-Intel-Telemetry-Pid", postId },
			{ "X-Intel-Telemetry-Tid", policy.telemetryConfig.TelemetryId },
			{ "X-Intel-Telemetry-Sig", authSignature }};
			var urls = policy.GetDirectUploadUrls();
			if (urls == null || urls.Count == 0)
			{
				Trace.TraceError("failed to get direct upload urls");
				return false;
			}
			string url = urls["a"];
			if (string.IsNullOrEmpty(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
			{
				Trace.TraceError("invalid uri for AbortMultipartDirectUpload request");
				return false;
			}
			Trace.TraceInformation("http POST to {0}: {1} bytes", url, payloadDataGzip.Count<byte>());
			(var httpSucceeded, var responseContent, var _) = await
									httpClient.HttpSendAsync(HttpMethod.Post, url, payloadDataGzip, "application/json", true, customHeaders);
			if (!httpSucceeded)
			{
				Trace.TraceError("http POST failed");
				return false;
			}
			Trace.TraceInformation("http POST succeeded. response: {0}", responseContent);
			return true;
		}
		/// <summary>
		/// Blocks the calling thread until every chunk is uploaded or the retries run out, then
		/// finishes a multipart upload. Returns (success, duParams), and also returns duParams on
		/// upload failure, with the uploaded chunks keeping their ETags. Because it blocks, callers
		/// reach it through UploadAttachmentPayloadAsync.
		/// </summary>
		internal static (bool, DirectUploadParams) UploadAttachmentPayload(Policy policy, string file, DirectUploadParams duParams,
																				int maxWorkerThreads, string sseKmsKeyId = null)
		{
			if (policy == null)
			{
				Trace.TraceError("policy is null");
				return (false, null);
			}
			if (!File.Exists(file))
			{
				Trace.TraceError("file not found: '{0}'", file);
				return (false, null);
			}
			if (duParams == null || duParams.Chunks.Count == 0)
			{
				Trace.TraceError("duParams is null or empty");
				return (false, null);
			}
			duParams.PayloadFile = file;
			SemaphoreSlim workerThreadsLimit;
			// Zero or a negative count means one concurrent upload per processor, e.g. 8 on an
			// 8-core machine.
			if (maxWorkerThreads <= 0)
			{
				maxWorkerThreads = System.Environment.ProcessorCount;
			}
			Trace.TraceInformation("maxWorkerThreads to set: {0}", maxWorkerThreads);
			// The semaphore caps how many chunk PUTs run at once across every pass of this call.
			workerThreadsLimit = new SemaphoreSlim(maxWorkerThreads);
			// loop until number of uploaded chunks match expected or we exceed max retry attempts
			int retryCount = 0;
			// retryCount counts passes. The condition retryCount <= 3 is false once the fourth
			// pass sets it to 4, so at most four passes run.
			int chunksUploaded = 0;
			do
			{
				// Reset on each pass, because the skip branch recounts chunks that already hold an
				// ETag.
				chunksUploaded = 0;
				// Each pass gets a fresh event, since the previous one has already been set; using
				// disposes it when the pass ends.
				using var allDone = new ManualResetEvent(false);
				int chunks = 0;
				for (int i = 0; i < duParams.Chunks.Count; i++)
				{
					// A chunk with a non-empty ETag was uploaded in an earlier pass and is not
					// sent again.
					if (!string.IsNullOrEmpty(duParams.Chunks[i].ETag))
					{
						// this chunk is already complete, continue
						Interlocked.Increment(ref chunksUploaded);
						// Every chunk, skipped or queued, increments chunks exactly once. allDone
						// fires when the last one is counted, whichever thread that happens on.
						if (Interlocked.Increment(ref chunks) == duParams.Chunks.Count)
						{
							allDone.Set();
						}
						continue;
					}
					int chunkIndex = i;
					// chunkIndex is a per-iteration copy, so each work item sees its own index
					// rather than the shared loop variable.
					ThreadPool.QueueUserWorkItem(async (o) =>
					{
						// Waits for a semaphore slot before uploading; the slot is released at the
						// end, after the chunk has been counted.
						await workerThreadsLimit.WaitAsync();
						Trace.TraceInformation("worker thread {0}", chunkIndex + 1);
						Trace.TraceInformation("uploading chunk {0}/{1} ...", chunkIndex + 1, duParams.Chunks.Count);
						DirectUploadParams.ChunkInfo uploadedChunkInfo = null;
						try
						{
							uploadedChunkInfo = await UploadChunkAsync(file, duParams.Chunks[chunkIndex], policy.telemetryConfig.InternetProxy, sseKmsKeyId);
						}
						catch (Exception e)
						{
							// A chunk that failed this way is not uploaded and is sent again.
							Trace.TraceError("Caught Exception: " + e);
							duParams.Chunks[chunkIndex].ETag = string.Empty;
						}
						if (uploadedChunkInfo != null)
						{
							// Stores the returned ChunkInfo, whose ETag is now set, and counts the
							// chunk as uploaded.
							duParams.Chunks[chunkIndex] = uploadedChunkInfo;
							Interlocked.Increment(ref chunksUploaded);
							Trace.TraceInformation("chunk {0}/{1} uploaded", chunkIndex + 1, duParams.Chunks.Count);
						}
						// This increment must run even when the upload fails. Otherwise allDone
						// would never be set, and WaitOne would block forever.
						if (Interlocked.Increment(ref chunks) == duParams.Chunks.Count)
						{
							allDone.Set();
						}
						workerThreadsLimit.Release();
					});
				}
				// Every chunk of the pass has been queued or skipped at this point, and the pass
				// number is logged before waiting.
				Trace.TraceInformation("attempt #{0}", ++retryCount);
				// Blocks until the last chunk of the pass has been counted, whether it was
				// skipped, uploaded or failed.
				allDone.WaitOne();
				Trace.TraceInformation("{0} out of {1} chunk(s) uploaded", chunksUploaded, duParams.Chunks.Count);
			}
			while (chunksUploaded != duParams.Chunks.Count && retryCount <= 3);
			// Every chunk is done. A single-part upload with an empty Id is finished here, while a
			// multipart one still needs the completion call, which runs synchronously.
			if (chunksUploaded == duParams.Chunks.Count)
			{
				// single part chunk upload does not require completion
				if (string.IsNullOrEmpty(duParams.Id))
				{
					return (true, duParams);
				}
				// GetResult blocks this thread on the async completion; when reached through
				// UploadAttachmentPayloadAsync, this thread is a thread-pool thread, not the
				// caller's.
				bool chunksAllDone = CompleteMultipartDirectUploadAsync(policy, duParams).GetAwaiter().GetResult();
				return (chunksAllDone, duParams);
			}
			// Retries are used up; the multipart upload is neither completed nor aborted here, and
			// the caller gets false with duParams.
			return (false, duParams);
		}
		// a wrapper method to use await on the original method
		internal static Task<(bool, DirectUploadParams)> UploadAttachmentPayloadAsync(Policy policy, string file, DirectUploadParams duParams,
																				int maxWorkerThreads, string sseKmsKeyId = null)
		{
			// Runs the blocking UploadAttachmentPayload on a thread-pool thread and exposes its
			// outcome as a Task. A normal return sets (success, params); an exception faults the
			// task, so awaiting it rethrows that exception.
			TaskCompletionSource<(bool, DirectUploadParams)> tcs = new TaskCompletionSource<(bool, DirectUploadParams)>();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					(var succeeded, var uploadParams) = UploadAttachmentPayload(policy, file, duParams, maxWorkerThreads, sseKmsKeyId);
					tcs.SetResult((succeeded, uploadParams));
				}
				catch (Exception ex)
				{
					tcs.SetException(ex);
				}
			});
			return tcs.Task;
		}
		#endregion
	}
}
