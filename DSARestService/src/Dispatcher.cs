/*
 * Handles REST API calls by turning each ApiMethod into an ApiResponse that carries an HTTP-style
 * status and a payload. Dispatch checks the API version and hands accepted calls to V1Dispatch.
 * V1Dispatch switches on the method path, checks the HTTP verb through IsSupportedVerb, and
 * validates query parameters or a JSON body. It then calls Detect, Download, Install, SelfUpdate
 * or Report. All steps write into one response object through Populate, so the last Populate
 * decides the reply. Most routes open a telemetry session before anything else, and EndSession
 * closes it after the switch; the detect route also registers a session in the shared
 * SessionsContainer and removes it again if that route fails.
 */
using System;
using System.Collections.Generic;
using DSASharedCore;
using DSASharedCore.Helpers;
using DSASharedCore.Interfaces;
using DSASharedCore.Models;
using DSARestService.ClientModels;
using DSAServiceCore;
using DSAServiceCore.Models;
using Newtonsoft.Json;

namespace DSARestService
{
    /// <summary>
    /// Holds no per-request state beyond the telemetry start timestamp fixed at construction, so
    /// each request builds its own VersionController, response and worker objects.
    /// </summary>
    public class Dispatcher
    {
        /// <summary>
        /// Start time passed to Telemetry.BeginSession by the branches of V1Dispatch; the
        /// wrong-verb path of install/progress passes DateTime.Now instead.
        /// </summary>
        readonly DateTime _telemetrySessionStart;
        public ITelemetry Telemetry { get; set; }
        readonly string[] _supportedVerbs = new string[] { "GET", "PATCH", "POST", "PUT" };

        public Dispatcher(DateTime telemetrySessionStartTimestamp)
        {
            _telemetrySessionStart = telemetrySessionStartTimestamp;
        }
        
        /// <summary>
        /// Rejected versions get a 404 straight away; every accepted version goes to V1Dispatch.
        /// V1Dispatch already catches every Exception thrown inside its switch, so the catch here
        /// only sees failures raised outside that try, such as from its own catch blocks or from
        /// EndSession, and turns them into a 500 that embeds the full exception text.
        /// </summary>
        public ApiResponse Dispatch(ApiMethod method)
        {
            var versionController = new VersionController();
            ApiResponse response;
            if (versionController.ValidVersion(method.Version))
            {
                try
                {
                    response = V1Dispatch(method);
                }
                catch (Exception ex)
                {
                    response = new ApiResponse(500, $"Dispatcher.Dispatch: Unhandled exception: {ex}");
                }
            }
            else
            {
                // Records one standalone event rather than opening a session, so nothing needs
                // ending on this path.
                DsaSharedCore.Telemetry.RecordSingleEvent(TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Dispatcher), TelemetryEvent.DispatcherUnsupportedApiVersion);
                // Returns at once, so the final return below is only reached for accepted
                // versions.
                return new ApiResponse(404, $"Dispatcher.Dispatch: API version {method.Version} not supported");
            }
            return response;
        }

        #region Private Methods
        /// <summary>
        /// Builds the reply for one call in a single mutable ApiResponse. telemetrySessionId starts
        /// at 0 and is set by the branch that opens a session. The catch blocks and the final
        /// EndSession use whatever value it holds when control leaves the switch. That value is
        /// still 0 when an exception is thrown before any session is opened, as on the progress
        /// routes.
        /// </summary>
        ApiResponse V1Dispatch(ApiMethod method)
        {
            uint telemetrySessionId = 0;
            // Starts empty and is filled by Populate; IsSupportedVerb writes a 405 into it on a
            // verb mismatch, and any later Populate overwrites what is already there.
            var response = new ApiResponse();
            try
            {
                #region switch(method)

                // Method is matched as an exact, case-sensitive string against each route; any
                // other value falls to the default 405.
                switch (method.Method)
                {
                    case @"ping":
                        // The session is opened before the verb check so that IsSupportedVerb can
                        // record a wrong verb against it.
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Ping));
                        // GET only; on a mismatch IsSupportedVerb has already set the 405 and
                        // recorded telemetry, so the branch just breaks.
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_GET, telemetrySessionId, TelemetryRestApiNameValueEnum.Ping))
                        {
                            // A missing id and an unparsable id both give a 400, with different
                            // messages.
                            if (method.Parameters.ContainsKey("id"))
                            {
                                if (int.TryParse(method.Parameters["id"], out var id))
                                {
                                    // The reply echoes the id doubled under the key id, e.g. id=21
                                    // gives {"id":42}; a value such as abc fails TryParse and
                                    // takes the 400 branch below.
                                    response.Populate(200, null, new Dictionary<string, int> { { "id", id * 2 } });
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse,
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Ping));
                                }
                                else
                                {
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Ping));
                                    response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with invalid data");
                                }
                            }
                            else
                            {
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Ping));
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called without id");
                            }
                        }

                        break;
                    case @"detect/getproductsanddownloads":
                        // Opened first so every outcome of this route, including a wrong verb, is
                        // recorded under one session id.
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.GetProductsAndDownloads));
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_GET, telemetrySessionId,
                            TelemetryRestApiNameValueEnum.GetProductsAndDownloads))
                        {
                            // Both language and country must be present;
                            // GetUserLanguageFromUriPath combines them into the language passed to
                            // detection. If either is missing the reply is a 400, and the session
                            // container is not touched.
                            if (method.Parameters.ContainsKey("language") && method.Parameters.ContainsKey("country"))
                            {
                                // Connectivity is checked before a session is created, so the
                                // no-internet 500 leaves nothing to clean up.
                                if (Common.IsInternetAvailable())
                                {
                                    // Declared outside the try so the catch blocks can tell
                                    // whether AddNewSession returned before they remove its entry.
                                    Session newSession = null;
                                    var dsaContainer = SessionsContainer.GetInstance();
                                    try
                                    {
                                        // Registers a new session in the shared container, then
                                        // tags both the session and its InstallFlowController with
                                        // this request's telemetry session id.
                                        newSession = dsaContainer.AddNewSession(DsaApp.Settings);
                                        newSession.TelemetrySessionId = telemetrySessionId;
                                        newSession.SessionData.InstallFlowController.TelemetrySessionId = telemetrySessionId;
                                        var download = new Download();
                                        // Done before detection; the
                                        // NoSessionDownloadDirectoryException catch below reports
                                        // the NotResolvedDownloadDirectory failure kind.
                                        download.ResolveDownloadDirectory(newSession.Id);

                                        var detect = new Detect();
                                        var userLanguage =
                                            DsaSharedCore.Localization.GetUserLanguageFromUriPath(method.Parameters["language"], method.Parameters["country"]);
                                        var detectResult = detect.GetProductsAndDownloads(userLanguage, newSession);
                                        // Copies the IntelSystemId from the session's
                                        // DetectionResult onto its InstallFlowController; it is
                                        // read only after GetProductsAndDownloads has run for this
                                        // session.
                                        newSession.SessionData.InstallFlowController.IntelSystemId = newSession.SessionData.DetectionResult.IntelSystemId;

                                        // The detection result itself is the response payload.
                                        response.Populate(200, null, detectResult);
                                        DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse,
                                            TelemetryEventDetail.RestApiName,
                                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.GetProductsAndDownloads));
                                    }
                                    catch (System.Net.Http.HttpRequestException ex)
                                    {
                                        // Rolls back the registration so a failed detect leaves no
                                        // session behind; the null and ContainsKey checks cover a
                                        // throw from AddNewSession and an entry that is already
                                        // gone.
                                        if (newSession != null && dsaContainer.Sessions.ContainsKey(newSession.Id))
                                        {
                                            dsaContainer.Sessions.Remove(newSession.Id);
                                        }

                                        // Interpolating ex embeds its full ToString text,
                                        // including the stack trace, in the message.
                                        response.Populate(500, $"Dispatch.V1Dispatch: {method.Method} failed: {ex}");

                                        // The HTTP failure is recorded under the
                                        // NoDispatcherResponseTimeout failure kind, together with
                                        // the API name.
                                        var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                        {
                                            {
                                                TelemetryEventDetail.RestApiName,
                                                new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.GetProductsAndDownloads)
                                            },
                                            {
                                                TelemetryEventDetail.RestApiFailureKind,
                                                new TelemetryRestApiFailureKind(TelemetryRestApiFailureKindEnum.NoDispatcherResponseTimeout)
                                            }
                                        };
                                        DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherFailure,
                                            telemetryDetails);
                                    }
                                    catch (NoSessionDownloadDirectoryException ex)
                                    {
                                        // Same cleanup and 500 as the HTTP case, but recorded with
                                        // the NotResolvedDownloadDirectory failure kind.
                                        if (newSession != null && dsaContainer.Sessions.ContainsKey(newSession.Id))
                                        {
                                            dsaContainer.Sessions.Remove(newSession.Id);
                                        }

                                        response.Populate(500, $"Dispatch.V1Dispatch: {method.Method} failed: {ex}");

                                        var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                        {
                                            {
                                                TelemetryEventDetail.RestApiName,
                                                new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.GetProductsAndDownloads)
                                            },
                                            {
                                                TelemetryEventDetail.RestApiFailureKind,
                                                new TelemetryRestApiFailureKind(TelemetryRestApiFailureKindEnum.NotResolvedDownloadDirectory)
                                            }
                                        };
                                        DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherFailure,
                                            telemetryDetails);
                                    }
                                    catch
                                    {
                                        // Any other exception still removes the session before the
                                        // rethrow; in V1Dispatch's outer catches an
                                        // ArgumentException then becomes a 400 and anything else a
                                        // 500.
                                        if (newSession != null && dsaContainer.Sessions.ContainsKey(newSession.Id))
                                        {
                                            dsaContainer.Sessions.Remove(newSession.Id);
                                        }
                                        throw;
                                    }
                                }
                                else
                                {
                                    // No session was created on this path, so only the 500 and a
                                    // NoInternet failure event are written.
                                    response.Populate(500, @"Dispatch.V1Dispatch: " + method.Method + " failed: No internet");
                                    var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                    {
                                        {
                                            TelemetryEventDetail.RestApiName,
                                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.GetProductsAndDownloads)
                                        },
                                        {
                                            TelemetryEventDetail.RestApiFailureKind,
                                            new TelemetryRestApiFailureKind(TelemetryRestApiFailureKindEnum.NoInternet)
                                        }
                                    };
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherFailure,
                                        telemetryDetails);
                                }
                            }
                            else
                            {
                                // A 400 with no failure kind, only the API name, in the
                                // invalid-arguments event.
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called without language and/or country");
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.GetProductsAndDownloads));
                            }
                        }
                        break;
                    case @"download":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Download));
                        // POST only; the data comes as a JSON body rather than as query
                        // parameters.
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_POST, telemetrySessionId, TelemetryRestApiNameValueEnum.Download))
                        {
                            // REQUEST_BODY_KEY holds the raw request body as a string. It is parsed
                            // as dynamic JSON, so a malformed body or a wrong field type throws at
                            // run time and becomes a 500 through the general catch.
                            if (method.Parameters.ContainsKey(ApiMethod.REQUEST_BODY_KEY))
                            {
                                // Expects a body such as {"sessionId": 5, "ids": [3, 7]};
                                // sessionId is cast to ulong and ids is converted to a List<int>.
                                var body = JsonConvert.DeserializeObject<dynamic>(method.Parameters[ApiMethod.REQUEST_BODY_KEY]);
                                var download = new Download();
                                List<int> ids = body.ids.ToObject<List<int>>();
                                // Start's result is only used for the DownloadKind telemetry
                                // detail; once Start returns, the client always gets 200 with an
                                // empty object.
                                var result = download.Start((ulong)body.sessionId, ids);
                                response.Populate(200, null, new object());
                                // One selection event per requested id, duplicates included: ids
                                // [3, 7] records two events and a product count of 2, and an empty
                                // list records none and a count of 0.
                                foreach (var id in ids)
                                {
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DownloadProductSelection,
                                        TelemetryEventDetail.DownloadProductId,
                                        new TelemetryIntValue(id));
                                }
                                var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                {
                                    {
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Download)
                                    },
                                    {
                                        TelemetryEventDetail.DownloadKind,
                                        new TelemetryDownloadKind(result)
                                    },
                                    {
                                        TelemetryEventDetail.DownloadProductCount,
                                        new TelemetryIntValue(ids.Count)
                                    }

                                };
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse, telemetryDetails);
                            }
                            else
                            {
                                // Only a missing body key reaches this 400; an empty body string
                                // counts as present and goes to the parser.
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with no data");
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Download));
                            }
                        }
                        break;
                    case @"download/progress":
                        // Uses the overload without a session id, so a wrong verb sets the 405 but
                        // records nothing; the else branch below then opens a session and records
                        // the mismatch. A successful poll opens no session, so EndSession receives
                        // 0.
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_GET))
                        {
                            if (method.Parameters.ContainsKey("sessionid"))
                            {
                                // sessionid must parse as ulong; e.g. -1 or 12x fails TryParse and
                                // gives a 400.
                                if (ulong.TryParse(method.Parameters["sessionid"], out var sessionId))
                                {
                                    var download = new Download();
                                    // The object returned by GetProgress is passed through as the
                                    // payload.
                                    response.Populate(200, null, download.GetProgress(sessionId));
                                }
                                else
                                {
                                    response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with invalid data");
                                    // Telemetry starts only once the request is known to be bad;
                                    // the invalid-arguments event is then recorded against the new
                                    // session.
                                    telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadProgress));
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadProgress));
                                }
                            }
                            else
                            {
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called without sessionid");
                                telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadProgress));
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadProgress));
                            }
                        }
                        else
                        {
                            // The 405 is already in response from IsSupportedVerb; this branch
                            // only adds the telemetry.
                            telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                                new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadProgress));
                            DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                TelemetryEventDetail.RestApiName,
                                new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadProgress));
                        }
                        break;
                    case @"download/cancel":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadCancel));
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_POST, telemetrySessionId, TelemetryRestApiNameValueEnum.DownloadCancel))
                        {
                            if (method.Parameters.ContainsKey(ApiMethod.REQUEST_BODY_KEY))
                            {
                                // Expects a body such as {"sessionId": 5, "id": 3}; Cancel's
                                // return value becomes the payload, and the same id is recorded as
                                // the telemetry product id.
                                var body = JsonConvert.DeserializeObject<dynamic>(method.Parameters[ApiMethod.REQUEST_BODY_KEY]);
                                var download = new Download();
                                response.Populate(200, null, download.Cancel((ulong)body.sessionId, (int)body.id));

                                var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                {
                                    {
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadCancel)},
                                    {
                                        TelemetryEventDetail.DownloadProductId,
                                        new TelemetryIntValue((int)body.id)
                                    }
                                };

                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse, telemetryDetails);
                            }
                            else
                            {
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with no data");
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.DownloadCancel));
                            }
                        }
                        break;
                    case @"selfupdate/islatest":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.SelfUpdateIsLatest));
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_GET, telemetrySessionId, TelemetryRestApiNameValueEnum.SelfUpdateIsLatest))
                        {
                            var selfUpdate = new SelfUpdate();
                            // IsLatest returns the payload and sets isLatestResult; the client
                            // gets 200 with that payload either way, and only the telemetry
                            // differs.
                            var isLatest = selfUpdate.IsLatest(out var isLatestResult);
                            response.Populate(200, null, isLatest);
                            // A false isLatestResult records a response event carrying the
                            // payload's IsLatest flag; a true one records a DispatcherFailure
                            // event with only the API name.
                            if (!isLatestResult)
                            {
                                var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                {
                                    {
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.SelfUpdateIsLatest)
                                    },
                                    {TelemetryEventDetail.SelfUpdateIsLatest, new TelemetryBoolValue(isLatest.IsLatest)}
                                };
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse, telemetryDetails);
                            }
                            else
                            {
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherFailure,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.SelfUpdateIsLatest));
                            }
                        }
                        break;
                    case @"selfupdate/update":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.SelfUpdateUpdate));
                        // A POST first fails the PUT check, which leaves a 405 in the response and
                        // records an invalid-arguments event. The POST check then passes, and the
                        // 200 below replaces that 405. A verb that is neither runs both checks,
                        // and the second 405 stands.
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_PUT, telemetrySessionId, TelemetryRestApiNameValueEnum.SelfUpdateUpdate) ||
                            IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_POST, telemetrySessionId, TelemetryRestApiNameValueEnum.SelfUpdateUpdate))
                        {
                            // Update runs to completion before the response is set.
                            var selfUpdate = new SelfUpdate();
                            var result = selfUpdate.Update();
                            // The client receives 200 with an empty object whatever Update
                            // returned; its success entry only chooses the Success or Failure
                            // result in telemetry.
                            response.Populate(200, null, new object());
                            var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                            {
                                {
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.SelfUpdateUpdate)
                                }
                            };
                            // The success entry is cast to bool, e.g. true adds the Success result
                            // detail and false adds Failure.
                            if ((bool)result["success"])
                            {
                                telemetryDetails.Add(TelemetryEventDetail.Result,
                                    new TelemetryResultValue(TelemetryResultValueEnum.Success));
                            }
                            else
                            {
                                telemetryDetails.Add(TelemetryEventDetail.Result,
                                    new TelemetryResultValue(TelemetryResultValueEnum.Failure));
                            }
                            DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse, telemetryDetails);
                        }
                        break;
                    case @"install":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Install));
                        // Same body shape and flow as download; Install.Start is called with a
                        // third argument of true, and its result feeds the InstallKind detail.
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_POST, telemetrySessionId, TelemetryRestApiNameValueEnum.Install))
                        {
                            if (method.Parameters.ContainsKey(ApiMethod.REQUEST_BODY_KEY))
                            {
                                var body = JsonConvert.DeserializeObject<dynamic>(method.Parameters[ApiMethod.REQUEST_BODY_KEY]);
                                var install = new Install();
                                List<int> ids = body.ids.ToObject<List<int>>();
                                var result = install.Start((ulong)body.sessionId, ids, true);
                                response.Populate(200, null, new object());
                                foreach (var id in ids)
                                {
                                    // Each selected id is recorded under the DownloadProductId
                                    // detail key, as in the download route.
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.InstallProductSelection,
                                        TelemetryEventDetail.DownloadProductId,
                                        new TelemetryIntValue(id));
                                }
                                var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                {
                                    {
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Install)
                                    },
                                    {
                                        TelemetryEventDetail.InstallKind,
                                        new TelemetryInstallKind(result)
                                    },
                                    {
                                        TelemetryEventDetail.DownloadProductCount,
                                        new TelemetryIntValue(ids.Count)
                                    }
                                };
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse, telemetryDetails);
                            }
                            else
                            {
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with no data");
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Install));
                            }
                        }
                        break;
                    case @"install/progress":
                        // Mirrors download/progress: a successful poll records no telemetry, and a
                        // session is opened only on the error paths.
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_GET))
                        {
                            if (method.Parameters.ContainsKey("sessionid"))
                            {
                                if (ulong.TryParse(method.Parameters["sessionid"], out var sessionId))
                                {
                                    var install = new Install();
                                    response.Populate(200, null, install.GetProgress(sessionId));
                                }
                                else
                                {
                                    response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with invalid data");
                                    telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallProgress));
                                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallProgress));
                                }
                            }
                            else
                            {
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called without sessionid");
                                telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallProgress));
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallProgress));
                            }
                        }
                        else
                        {
                            // This session starts at DateTime.Now, not at the stored start
                            // timestamp used by the other branches.
                            telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(DateTime.Now, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                                new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallProgress));
                            DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                TelemetryEventDetail.RestApiName,
                                new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallProgress));
                        }
                        break;
                    case @"install/cancel":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallCancel));
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_POST, telemetrySessionId, TelemetryRestApiNameValueEnum.InstallCancel))
                        {
                            if (method.Parameters.ContainsKey(ApiMethod.REQUEST_BODY_KEY))
                            {
                                var body = JsonConvert.DeserializeObject<dynamic>(method.Parameters[ApiMethod.REQUEST_BODY_KEY]);
                                var install = new Install();

                                // Same body shape as download/cancel; Install.Cancel's return
                                // value is the payload, and body.id is recorded as the product id.
                                response.Populate(200, null, install.Cancel((ulong)body.sessionId, (int)body.id));

                                var telemetryDetails = new Dictionary<TelemetryEventDetail, BaseDetailValue>
                                {
                                    {
                                        TelemetryEventDetail.RestApiName,
                                        new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallCancel)
                                    },
                                    {
                                        TelemetryEventDetail.DownloadProductId,
                                        new TelemetryIntValue((int)body.id)
                                    }
                                };

                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse, telemetryDetails);
                            }
                            else
                            {
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with no data");
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.InstallCancel));
                            }
                        }

                        break;
                    case @"report/save":
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.ReportSave));
                        if (IsSupportedVerb(method, response, ApiMethod.HTTP_METHOD_POST, telemetrySessionId, TelemetryRestApiNameValueEnum.ReportSave))
                        {
                            if (method.Parameters.ContainsKey(ApiMethod.REQUEST_BODY_KEY))
                            {
                                // Only sessionId is read from the body.
                                var body = JsonConvert.DeserializeObject<dynamic>(method.Parameters[ApiMethod.REQUEST_BODY_KEY]);
                                var report = new Report();
                                // The empty-string message differs from the null used elsewhere.
                                response.Populate(200, string.Empty, report.ReportHtml((ulong)body.sessionId));

                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherResponse,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.ReportSave));
                            }
                            else
                            {
                                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with no data");
                                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                                    TelemetryEventDetail.RestApiName,
                                    new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.ReportSave));
                            }
                        }
                        break;
                    default:
                        // An unknown method still opens a session, under the Dispatcher API name,
                        // so that the 405 can be recorded; the event carries no extra detail.
                        telemetrySessionId = DsaSharedCore.Telemetry.BeginSession(_telemetrySessionStart, TelemetrySession.RestApi, TelemetrySessionDetail.RestApiName,
                            new TelemetryRestApiNameValue(TelemetryRestApiNameValueEnum.Dispatcher));
                        response.Populate(405, @"Dispatcher.V1Dispatch: " + method.Method + " not supported");
                        DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherUnsupportedMethod);
                        break;
                }

                #endregion
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from anywhere in the switch becomes a 400 whose message
                // appends only ex.Message, not the stack trace. The event carries no API name
                // detail and goes to the current telemetrySessionId, which may still be 0.
                response.Populate(400, @"Dispatcher.V1Dispatch: " + method.Method + " called with " + ex.Message);
                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments);
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 carrying the full exception text. The event is
                // tagged with the HttpRestException failure kind whatever the exception type.
                response.Populate(500, $"Dispatch.V1Dispatch: {method.Method} failed: {ex}");
                DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherFailure,
                    TelemetryEventDetail.RestApiFailureKind,
                    new TelemetryRestApiFailureKind(TelemetryRestApiFailureKindEnum.HttpRestException));
            }
            // Runs after both success and the two catch blocks, so each session opened above is
            // ended exactly once. A rethrow from the detect branch that is not an
            // ArgumentException is caught by the general catch, so it also reaches here.
            DsaSharedCore.Telemetry.EndSession(telemetrySessionId);
            // Returned only after EndSession, so the telemetry session is closed before the caller
            // sees the response.
            return response;
        }

        /// <summary>
        /// Verb check without telemetry: passing session id 0 makes the overload below skip its
        /// event, which leaves the caller to record any mismatch.
        /// </summary>
        static bool IsSupportedVerb(ApiMethod method, ApiResponse response, string verb)
        {
            return IsSupportedVerb(method, response, verb, 0, TelemetryRestApiNameValueEnum.Dispatcher);
        }

        /// <summary>
        /// Compares HttpMethod with verb by string equality, which is ordinal and case-sensitive,
        /// so get does not match GET. On a mismatch it writes a 405 naming the received verb and
        /// returns false. On a match it leaves the response untouched, so it never clears a status
        /// an earlier check wrote.
        /// </summary>
        static bool IsSupportedVerb(ApiMethod method, ApiResponse response, string verb, uint telemetrySessionId,
            TelemetryRestApiNameValueEnum telemetryRestApiNameValueEnum)
        {
            var isSupported = method.HttpMethod == verb;
            if (!isSupported)
            {
                response.Populate(405, @"Dispatcher.V1Dispatch: " + method.Method + " does not support " + method.HttpMethod);
                // A session id of 0 means nothing is recorded; a nonzero id gets an
                // invalid-arguments event under the given API name.
                if (telemetrySessionId != 0)
                {
                    DsaSharedCore.Telemetry.RecordEvent(telemetrySessionId, TelemetryEvent.DispatcherInvalidArguments,
                        TelemetryEventDetail.RestApiName,
                        new TelemetryRestApiNameValue(telemetryRestApiNameValueEnum));
                }
            }
            return isSupported;
        }
        #endregion
    }
}
