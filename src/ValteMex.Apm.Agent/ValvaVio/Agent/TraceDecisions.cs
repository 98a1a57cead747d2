/*
 * Decides for each request whether to trace it and builds the trigger-trace response.
 * TraceThisRequest first resets its outputs and parses the X-Trace-Options headers with
 * ExtractTraceOptions. It then takes the tracing mode, sample rate and metric flag from the
 * OboeInit defaults, lets transaction-name settings and then URL settings replace them, cleans the
 * W3C tracestate in OpenTelemetry mode, and passes everything to SampleLayer on the shared
 * AbstractOboeManaged.Instance. After sampling it stores ids on that shared instance and builds
 * the response header through PrepareResponseHeader. Sample-decision and tracestate key/value
 * strings go into the caller's list only for sampled requests. UpdateEventWithTriggerTraceData
 * later copies the parsed trigger-trace data into event key/values.
 */
using System;
using System.Collections.Generic;

using ValvaVio.Instrumentation;
using ValvaVio.Instrumentation.Helpers;

namespace ValvaVio.Agent
{
    /// <summary>
    /// Provides helper methods for methods that takes care if a Request has to be traced or not. 
    /// </summary>
    public class TraceDecisions
    {
        public const string X_TRACE_OPTIONS = "X-Trace-Options";
        public const string X_TRACE_OPTIONS_SIGNATURE = "X-Trace-Options-Signature";
        public const string X_TRACE_OPTIONS_RESPONSE = "X-Trace-Options-Response";

        /// <summary>
        /// Keys accepted in key=value options. Matching lowercases the incoming key, so an entry
        /// with capitals could never match. TT_OPTION_KEYS is read once, when this static field is
        /// initialized, so the list holds the key name for whichever mode OboeInit.OpenTelemetry
        /// reported at that moment.
        /// </summary>
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> XTraceKnownKeyOptions =
          new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[]
                                 {
                                    "ts",
                                    TT_OPTION_KEYS
                                 });

        /// <summary>
        /// Bare options (no '=') that count as flags; any other bare word ends up in IgnoredFlags.
        /// </summary>
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<string> XTraceKnownFlagOptions =
          new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[]
                                 {
                                    "trigger-trace",
                                 });

        public const string TT_OPTION_TRIGGER_TRACE = "trigger-trace";
        public const string TT_OPTION_TIMESTAMP = "ts";

        private const string TT_OPTION_PD_KEYS = "pd-keys";
        private const string TT_OPTION_SW_KEYS  = "sw-keys";
        private const string TT_OPTIONS_PD_KEYS_KV = "PDKeys";
        private const string TT_OPTIONS_SW_KEYS_KV = "SWKeys";

        /// <summary>
        /// Option name that carries the caller-supplied keys: sw-keys in OpenTelemetry mode,
        /// pd-keys otherwise. ExtractTraceOptions copies its value into the response's PDKeys.
        /// </summary>
        public static string TT_OPTION_KEYS
        {
            get
            {
                return OboeInit.OpenTelemetry ? TT_OPTION_SW_KEYS : TT_OPTION_PD_KEYS;
            }
        }

        /// <summary>
        /// Event key under which UpdateEventWithTriggerTraceData reports those keys, chosen by the
        /// same mode switch as TT_OPTION_KEYS.
        /// </summary>
        public static string TT_OPTION_KEYS_KV
        {
            get
            {
                return OboeInit.OpenTelemetry ? TT_OPTIONS_SW_KEYS_KV : TT_OPTIONS_PD_KEYS_KV;
            }
        }

        /// <summary>
        /// A key counts as custom only if it starts with this exact, case-sensitive prefix and has
        /// at least one character after it.
        /// </summary>
        public const string TT_OPTION_CUSTOM_KEY_PREFIX = "custom-";

        /// <summary>
        /// Called by HttpInstrumentation module to decide if a request is to be traced or not.
        /// </summary>
        public static bool TraceThisRequest(TracingScope scope,
                                                              List<string> traceEventKeyValues,
                                                              bool destroyContext,
                                                              string serviceName,
                                                              string xtraceId,
                                                              string traceState,
                                                              string aotraceId,
                                                              string url,
                                                              string filePath,
                                                              string transactionName,                                                              
                                                              string xtraceOptionsHeader,
                                                              string xtraceOptionsSignatureHeader,
                                                              out bool isMetricEnabled,
                                                              out string outXTraceId,
                                                              out Guid outAoTraceId, 
                                                              ref XTraceOptionsResponse xtraceOptionsResponse)
        {
            // The outputs get neutral values first, so the early no-operation return below still
            // leaves every out parameter assigned.
            isMetricEnabled = false;
            outXTraceId = string.Empty;
            outAoTraceId = Guid.Empty;

            // In no-operation mode nothing is sampled, and the response object is left as the
            // caller passed it.
            if (OboeInit.NoOperationMode)
                return false;

            int layerSampleSource;
            int layerSampleRate;

            // extract xtraceOptions
            XTraceOptions xtraceOptions = null;
            // Returns true when either the options header or the signature header is non-empty;
            // only then is xtraceOptionsResponse replaced with a fresh object. Otherwise
            // xtraceOptions stays null.
            bool gotOptionsHeader = ExtractTraceOptions(scope, xtraceOptionsHeader, 
                                                                                 xtraceOptionsSignatureHeader, 
                                                                                 out xtraceOptions, 
                                                                                 ref xtraceOptionsResponse);
            if (gotOptionsHeader)
            {
                // Recorded so that PrepareResponseHeader can treat a request that already carries
                // an xtraceId differently from one that starts a new trace.
                if (! string.IsNullOrEmpty(xtraceId))
                    xtraceOptions.HasXtraceHeader = true;
            }

            // Agent-wide defaults. They are only a starting point, because the config lookups
            // below can replace them.
            TracingModes tracingMode = OboeInit.ConfigTracingMode;
            int defaultSampleRate =  OboeInit.ConfigSampleRate;
            bool defaultMetricFlag = OboeInit.MetricTimingConfig != MetricTimingConfig.NoMetrics;

            bool customConfigFound = false;

            // Stays -1 for SampleLayer unless a transaction config is found; in that case it
            // becomes 1 or 0 from that config's metric flag.
            int metricEnabled = -1;

            // The config lookups run when at least one of url and transactionName is non-empty.
            if (! (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(transactionName)))
            {
                //Check if transaction config is available
                bool transactionConfigFound = false;
                if (! string.IsNullOrEmpty(transactionName))
                {
                    // Because mode, metric flag and rate are out arguments, the defaults read
                    // above are overwritten by whatever this call assigns, even when it reports no
                    // match.
                    transactionConfigFound = OboeInit.CheckTransactionSettingTransactionNameConfigs(scope,
                                                                                                                                                    transactionName,
                                                                                                                                                    out customConfigFound,
                                                                                                                                                    out tracingMode,
                                                                                                                                                    out defaultMetricFlag,
                                                                                                                                                    out defaultSampleRate);

                }

                // URL settings are consulted only when no transaction-name setting matched, so a
                // name match wins over a URL match.
                if (!string.IsNullOrEmpty(url) && !transactionConfigFound)
                {
                    transactionConfigFound = OboeInit.CheckTransactionSettingUrlConfigs(scope,
                                                                                                                            url,
                                                                                                                            filePath,
                                                                                                                            out customConfigFound,
                                                                                                                            out tracingMode,
                                                                                                                            out defaultMetricFlag,
                                                                                                                            out defaultSampleRate);
                }

                if (transactionConfigFound)
                {
                    if (defaultMetricFlag)
                        metricEnabled = 1;                    
                    else
                        metricEnabled = 0;
                }

                // Check default sampling rate
                // If transaction configs are not found
                if (!string.IsNullOrEmpty(url) && !transactionConfigFound)
                {
                    // Fallback URL rate lookup, used when no transaction config matched. Like the
                    // calls above, it assigns customConfigFound, the mode and the rate through out
                    // arguments.
                    OboeInit.CheckUrlSampleRate(scope, url, out customConfigFound, out tracingMode, out defaultSampleRate);
                }
            }

           // Stays empty unless RemoveVendor extracts a vendor value. Both SampleLayer and
           // AddTraceStateKeys receive it.
           string tracestateVendorValue = string.Empty;
            if (OboeInit.OpenTelemetry)
            {
                // The tracestate is only parsed when a traceparent-derived xtraceId is present. An
                // empty, invalid or orphan tracestate is cleared so it is not written to the event.
                if (string.IsNullOrEmpty(xtraceId))
                {
                    if (! string.IsNullOrEmpty(traceState))
                        scope.TraceFormat(TracingScope.LogLevel.Debug, 0,  "tracestate header: {0} was set without traceparent set.", traceState);
                    traceState = string.Empty;
                }
                else
                {
                    string newTraceState;
                    // RemoveVendor splits the header into the extracted vendor value and the
                    // remaining entries. The remaining entries become the shared instance's
                    // TraceState below, while traceState keeps the received text unless it is
                    // cleared in this switch.
                    W3C.TraceState.ParseAndActionResult parse = W3C.TraceState.RemoveVendor(traceState, out tracestateVendorValue, out newTraceState);
                    switch (parse.parseResult)
                    {
                        case W3C.TraceState.EParseResult.IsNullOrEmpty:
                            scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "tracestate is empty");
                            traceState = string.Empty;
                            break;
                        case W3C.TraceState.EParseResult.Invalid:
                            scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "tracestate is invalid");
                            traceState = string.Empty;
                            break;
                        case W3C.TraceState.EParseResult.Valid:
                            // For a valid header the vendor outcome is only logged, and traceState
                            // is kept in every case.
                            if (parse.actionResult == W3C.TraceState.EActionResult.KeyFound)
                                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "found vendor sw={0}.", tracestateVendorValue);
                            else if (parse.actionResult == W3C.TraceState.EActionResult.InvalidValue)
                                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "found invalid vendor value.");
                            else if (parse.actionResult == W3C.TraceState.EActionResult.InvalidKey)
                                scope.TraceFormat(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_METHOD_CONTEXT_DEBUG, "found invalid vendor key.");
                            break;
                    }
                    ((OboeManaged)AbstractOboeManaged.Instance).TraceState = newTraceState;
                }
            }

            // SampleLayer makes the final decision. It returns the sample rate and source, the
            // outgoing trace id and the metric flag, and it receives the response object by
            // reference.
            bool result = AbstractOboeManaged.Instance.SampleLayer(serviceName,
                                                                             destroyContext,
                                                                             xtraceId,
                                                                             tracestateVendorValue,
                                                                             customConfigFound,
                                                                             defaultSampleRate,
                                                                             tracingMode,
                                                                             metricEnabled,
                                                                             xtraceOptions,
                                                                             out layerSampleRate,
                                                                             out layerSampleSource,
                                                                             out outXTraceId,
                                                                             out isMetricEnabled,
                                                                             ref xtraceOptionsResponse);
            // A missing or malformed aotraceId is replaced by a new id. The id is stored even for
            // requests that are not traced.
            if (string.IsNullOrEmpty(aotraceId) || !Guid.TryParse(aotraceId, out outAoTraceId))
                outAoTraceId = Guid.NewGuid();
            ((OboeManaged)AbstractOboeManaged.Instance).AoTraceId = outAoTraceId;

            //Prepare Response Header
            if (gotOptionsHeader)
            {
                // Only a request that sent an options header or a signature header gets a response
                // header.
                PrepareResponseHeader(xtraceOptions,
                                   xtraceOptionsResponse,
                                   customConfigFound);
            }

            if (!result)
            {
                // An unsampled request keeps its outgoing trace id as NonTraceId and gets no
                // sampling or tracestate keys.
                scope.Trace(TracingScope.LogLevel.Debug, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "SampleLayer() returned false. Not tracing this request.");
                ((OboeManaged)AbstractOboeManaged.Instance).NonTraceId = outXTraceId;
                return false;
            }
            if (OboeInit.OpenTelemetry)
            {
                // Tracestate keys are written only in OpenTelemetry mode, and only for sampled
                // requests.
                AddTraceStateKeys(traceEventKeyValues, traceState, tracestateVendorValue);
            }
            AddSampleDecisionKeys(traceEventKeyValues, layerSampleSource, layerSampleRate);

            return true;
        }

        /// <summary>
        /// Builds the X-Trace-Options-Response value from ';'-separated parts and stores it on
        /// xtraceOptionsResponse. Unsigned example: options "trigger-trace" with status "ok" gives
        /// "trigger-trace=ok". Signed example without an xtraceId: auth message "ok", AuthStatus 0,
        /// options "trigger-trace;foo=1" and status "ok" give
        /// "auth=ok;trigger-trace=ok;ignored=foo".
        /// </summary>
        private static bool PrepareResponseHeader(XTraceOptions xtraceOptions,
                                    XTraceOptionsResponse xtraceOptionsResponse,
                                    bool customSampleConfig)
        {
            if (xtraceOptions == null || xtraceOptionsResponse == null)
                return false;

            // Prepare Response Header
            string responseHeader = string.Empty;
            // Any non-empty signature counts here; the result of checking it is carried only by
            // AuthStatus.
            bool gotValidSignature = ! string.IsNullOrEmpty(xtraceOptions.Signature);
            bool gotNoXTraceHeader = false;
            if (gotValidSignature && !string.IsNullOrEmpty(xtraceOptionsResponse.AuthMessage))
            {
                responseHeader = string.Format("auth={0};", xtraceOptionsResponse.AuthMessage);

                // A positive AuthStatus ends the header with the auth part alone, so no
                // trigger-trace or ignored parts are reported.
                if (xtraceOptionsResponse.AuthStatus > 0)
                {
                    xtraceOptionsResponse.ResponseHeader = responseHeader.TrimEnd(';');
                    return true;
                }
                else if (xtraceOptionsResponse.AuthStatus == 0)
                {
                    // AuthStatus 0 sets this flag, which lets the trigger-trace status and the
                    // ignored list be reported even though a signature was sent.
                    gotNoXTraceHeader = true;
                }

            }

            // check options headers
            bool gotXTraceHeader = xtraceOptions.HasXtraceHeader &&
                xtraceOptionsResponse.RequestProvisioned == 0 &&
                xtraceOptionsResponse.StatusMessage.Equals("ok");
            bool gotOptionsHeader = !string.IsNullOrEmpty(xtraceOptions.Options);

            // When the request carried an xtraceId, was not provisioned and has status "ok",
            // trigger-trace is reported as "ignored" if it was requested and as "not-requested"
            // otherwise.
            if (gotXTraceHeader)
            {
                if (gotOptionsHeader)
                {
                    if (xtraceOptions.RequestType == RequestType.Trigger)
                    {
                        // This is becaues TT1.0 Response Spec has a different status message
                        responseHeader = responseHeader + string.Format("trigger-trace={0};", "ignored");
                    }
                    else
                    {
                        // This is becaues TT1.0 Response Spec has a different status message
                        responseHeader = responseHeader + string.Format("trigger-trace={0};", "not-requested");
                    }
                }
            }
            else if (gotOptionsHeader)
            {
                // Check if trigger-trace was requested on normal request
                if (xtraceOptions.RequestType != RequestType.Trigger && !customSampleConfig)
                {
                    // This is becaues TT1.0 Response Spec has a different status message
                    responseHeader = responseHeader + string.Format("trigger-trace={0};", "not-requested");
                }
                else if (!string.IsNullOrEmpty(xtraceOptionsResponse.StatusMessage))
                {
                    // Reached for trigger requests, or for normal requests with a custom config.
                    // The status message is reported when there is no signature, when AuthStatus
                    // is 0, or when AuthStatus is -2; other signed outcomes add nothing here.
                    if (!gotValidSignature || gotNoXTraceHeader || xtraceOptionsResponse.AuthStatus == -2)
                    {
                        responseHeader = responseHeader + string.Format("trigger-trace={0};", xtraceOptionsResponse.StatusMessage);
                    }
                }
            }

            // Ignored options and flags are listed only when the signature is absent or AuthStatus
            // was 0. Keys come first, then flags, comma-separated, for example "ignored=foo,x".
            if (!gotValidSignature || gotNoXTraceHeader)
            {
                if (xtraceOptions.IgnoredOptions.Count > 0 || xtraceOptions.IgnoredFlags.Count > 0)
                {
                    responseHeader = responseHeader + "ignored=";
                    foreach (KeyValuePair<string, string> kvp in xtraceOptions.IgnoredOptions)
                    {
                        responseHeader = responseHeader + kvp.Key + ",";
                    }
                    foreach (string flag in xtraceOptions.IgnoredFlags)
                    {
                        responseHeader = responseHeader + flag + ",";
                    }
                    responseHeader = responseHeader.TrimEnd(',');
                }
            }


            // Trimming ';' drops the separator left after the last part. An empty string is stored
            // when no part applied.
            xtraceOptionsResponse.ResponseHeader = responseHeader.TrimEnd(';');
            return true;
        }

        /// <summary>
        /// Parses the options header into xtraceOptions, and custom keys into the response. Entries
        /// are split on ';', each entry at its first '=', and keys and values are trimmed. Example
        /// "trigger-trace;custom-a=1;ts=123;foo=bar;x": trigger-trace becomes a parsed flag and
        /// sets RequestType to Trigger, custom-a=1 goes to CustomKeys, ts sets Timestamp to 123,
        /// foo goes to IgnoredOptions and x goes to IgnoredFlags.
        /// </summary>
        private static bool ExtractTraceOptions(TracingScope scope, 
                                                                          string xtraceOptionsHeader,
                                                                          string xtraceOptionsSignatureHeader,
                                                                          out XTraceOptions xtraceOptions,
                                                                          ref XTraceOptionsResponse xtraceOptionsResponse)
        {
            // Check for null or empty on the headers, nothing to do then.
            if (string.IsNullOrEmpty(xtraceOptionsHeader) && string.IsNullOrEmpty(xtraceOptionsSignatureHeader))
            {
                xtraceOptions = null;
                return false;
            }

            // These objects are created only once a header is present, so the caller's response
            // object is replaced only in that case.
            xtraceOptionsResponse = new XTraceOptionsResponse();
            xtraceOptions = new XTraceOptions();
            if (! string.IsNullOrEmpty(xtraceOptionsSignatureHeader))
                xtraceOptions.Signature = xtraceOptionsSignatureHeader;


            // A signature without options still counts as a header. In that case Options, the
            // parsed collections and RequestType are not filled here.
            if (string.IsNullOrEmpty(xtraceOptionsHeader))
                return true;

            xtraceOptions.Options = xtraceOptionsHeader;          

            string[] optionList;

            // If our list doesn't contain any ';' then just make the optionList the xtraceOptionsHeader.
            if (! xtraceOptionsHeader.Contains(";"))
                optionList = new string[] { xtraceOptionsHeader };
            else
                optionList = xtraceOptionsHeader.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string option in optionList)
            {
                // Splitting at the first '=' keeps any later '=' signs in the value:
                // "custom-a=b=c" gives key custom-a and value b=c.
                int delimIndex = option.IndexOf('=');
                if (delimIndex != -1)
                {
                    // Store key value pair.
                    string key = option.Substring(0, delimIndex).Trim();
                    string value = option.Substring(delimIndex + 1).Trim();
                    if (string.IsNullOrEmpty(key))
                    {
                        scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found empty key with value {0}. Ignore key.", value);
                        continue;
                    }

                    // Is it a known field?
                    if (IsXTraceKeyOption(key))
                    {
                        // For known keys and custom keys the first occurrence wins. Unknown keys
                        // are written to IgnoredOptions through the indexer, so there the last
                        // value wins.
                        if (xtraceOptions.ParsedOptions.ContainsKey(key))
                        {
                            scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found duplicate key {0} with value {1}. Keep first occurence.", key, value);
                        }
                        else
                        {
                            xtraceOptions.ParsedOptions[key] = value;
                        }
                    }
                    else if (IsXTraceCustomKey(key))
                    {
                        // A custom key with an inner space is ignored rather than forwarded;
                        // surrounding spaces were already trimmed.
                        if (key.Contains(" "))
                        {
                            scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found invalid custom key {0} with value {1}. Spaces are not allowed in key name.", key, value);
                            xtraceOptions.IgnoredOptions[key] = value;

                        }
                        else if (xtraceOptionsResponse.CustomKeys.ContainsKey(key))
                        {
                            scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: Found duplicate key {0} with value {1}. Keep first occurence.", key, value);
                        }
                        else
                        {
                            xtraceOptionsResponse.CustomKeys[key] = value;
                        }
                    }
                    else
                    {
                        scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: found unknown key {0} with value {1}.", key, value);
                        xtraceOptions.IgnoredOptions[key] = value;
                    }
                    
                }
                else
                {
                    // Matching lowercases the flag, but the flag is stored as written.
                    string flag = option.Trim();
                    if (IsXTraceFlagOption(flag))
                    {
                        xtraceOptions.ParsedFlags.Add(flag);
                    }
                    else
                    {
                        scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_OBOEMANAGED_INSTANCE_SAMPLE_LAYER_ERROR, "TraceDecisions.ExtractTraceOptions: found unknown flag {0}.", flag);
                        xtraceOptions.IgnoredFlags.Add(flag);
                    }
                }
            }

            long ts;
            // Timestamp is set only when ts parses as a long. An unparsable value stays in
            // ParsedOptions, and Timestamp is not assigned here.
            if (xtraceOptions.ParsedOptions.ContainsKey(TT_OPTION_TIMESTAMP) &&
                  long.TryParse(xtraceOptions.ParsedOptions[TT_OPTION_TIMESTAMP], out ts))
            {
                xtraceOptions.Timestamp = ts;
            }

            // Determine the flags values.
            if (xtraceOptions.ParsedFlags.Contains(TT_OPTION_TRIGGER_TRACE))
            {
                // we dont check if xtraceid exists, 
                // because this check needs to be integrated in MergeTraceDecisionParameters
                // to handle no header spec,
                // so we just facilitate here for trigger trace enable check
                xtraceOptions.RequestType = RequestType.Trigger;
            }
            else
            {
                xtraceOptions.RequestType = RequestType.Normal;
            }

            // Looked up with the mode-dependent key name, spelled exactly as TT_OPTION_KEYS
            // returns it.
            if (xtraceOptions.ParsedOptions.ContainsKey(TT_OPTION_KEYS))
                xtraceOptionsResponse.PDKeys = xtraceOptions.ParsedOptions[TT_OPTION_KEYS];

            return true;
        }

        public static bool IsXTraceKeyOption(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            // Lowercasing makes "TS" and "ts" both known.
            return XTraceKnownKeyOptions.Contains(key.ToLower());
        }

        public static bool IsXTraceFlagOption(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            return XTraceKnownFlagOptions.Contains(key.ToLower());
        }

        public static bool IsXTraceCustomKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            int prefixLength = TT_OPTION_CUSTOM_KEY_PREFIX.Length;
            // With the 7-character prefix a key needs at least 8 characters: "custom-a" passes,
            // while "custom-" and "Custom-a" do not.
            if (key.Length < prefixLength + 1)
                return false;

            return key.Substring(0, prefixLength).Equals(TT_OPTION_CUSTOM_KEY_PREFIX);
        }


        /// <summary>
        /// Appends trigger-trace results to the event key/value list: TriggeredTrace=true when
        /// RequestProvisioned is 1, then the caller keys under TT_OPTION_KEYS_KV, then each custom
        /// key. A failure is logged, and any entries added before it stay in kvps.
        /// </summary>
        public static void UpdateEventWithTriggerTraceData(TracingScope scope, XTraceOptionsResponse xtraceOptionsResponse, List<string> kvps)
        {
            scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): Invoked.");

            // A null response adds nothing to kvps.
            if (xtraceOptionsResponse == null)
                return;

            try
            {
                if (xtraceOptionsResponse.RequestProvisioned == 1)
                {
                    scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): added TriggeredTrace=true.");
                    kvps.Add(new ValteMex.Agent.KeyValue("TriggeredTrace", "true").ToString());
                }
                if (!string.IsNullOrEmpty(xtraceOptionsResponse.PDKeys))
                {
                    scope.TraceFormat(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): added {0}={1}.", TraceDecisions.TT_OPTION_KEYS_KV, xtraceOptionsResponse.PDKeys);
                    kvps.Add(new ValteMex.Agent.KeyValue(TraceDecisions.TT_OPTION_KEYS_KV, xtraceOptionsResponse.PDKeys).ToString());
                }

                foreach (KeyValuePair<string, string> customKvp in xtraceOptionsResponse.CustomKeys)
                {
                    scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, string.Format("HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): added custom key {0}={1}.", customKvp.Key, customKvp.Value));
                    kvps.Add(new ValteMex.Agent.KeyValue(customKvp.Key, customKvp.Value).ToString());
                }
            }
            catch (Exception ex)
            {
                scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_CREATE_EVENT_ERROR, string.Format("HttpInstrumentationModule.UpdateEventWithTriggerTraceData(): Failed while aggregating event data. {0}", ex.Message));
                scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, ex.StackTrace);
            }
        }

        /// <summary>
        /// -1 is skipped, so only supplied values become SampleSource and SampleRate keys.
        /// </summary>
        static void AddSampleDecisionKeys(List<string> keyValuePairs, int layerSampleSource, int layerSampleRate)
        {
            if (layerSampleSource != -1)
                keyValuePairs.Add(new ValteMex.Agent.KeyValue("SampleSource", layerSampleSource.ToString()).ToString());


            if (layerSampleRate != -1)
                keyValuePairs.Add(new ValteMex.Agent.KeyValue("SampleRate", layerSampleRate.ToString()).ToString());
        }

        /// <summary>
        /// traceState is the header as received, or empty when TraceThisRequest cleared it. The
        /// parent id key is derived from the extracted vendor value.
        /// </summary>
        static void AddTraceStateKeys(List<string> keyValuePairs, string traceState, string swTraceStateValue)
        {
            if (! string.IsNullOrEmpty(traceState))
                keyValuePairs.Add(new ValteMex.Agent.KeyValue("sw.w3c.tracestate", traceState).ToString());

            if (! string.IsNullOrEmpty(swTraceStateValue))
                keyValuePairs.Add(new ValteMex.Agent.KeyValue("sw.tracestate_parent_id", W3C.TraceState.GetTraceStateParentId(swTraceStateValue)).ToString());
        }
    }
}
