using System;
using System.IO;
using System.Web;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Web.Hosting;
using System.Text.RegularExpressions;

namespace ValvaVio.Instrumentation
{
	/// <summary>
	/// Class to support instrumentation of the <see cref="HttpApplicationFactory"/> class.
	/// </summary>
	[Instrumenter()]
	public class HttpApplicationFactoryInstrumenter : InstrumentedMethodBase
	{
		#region Public Constructors

		/// <summary>
		/// Default constructor.
		/// </summary>
		public HttpApplicationFactoryInstrumenter() { }

		#endregion

		#region Public Methods

		/// <summary>
		/// Method used to determine whether or not this instrumentation class is applicable to
		/// (targeting) the specified method.
		/// </summary>
		/// <param name="method">The method in question.</param>
		/// <returns><b>true</b> to indicate that the instrumentation is applicable.</returns>
		public override Boolean IsTargetMethod(System.Reflection.MethodBase method)
		{
			// ReflectedType.ToString() gives the full type name and constructors are named
			// ".ctor", so the signature for the target reads
			// "System.Web.HttpApplicationFactory..ctor", with two dots.
			string methodSignature = String.Format("{0}.{1}", method.ReflectedType.ToString(), method.Name);
			return methodSignature.Equals("System.Web.HttpApplicationFactory..ctor");
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Property that returns the <see cref="BaseInstrumenter.LayerName"/> associated
		/// with the instrumentation class.
		/// </summary>
		public override String LayerName { get { return "HttpApplicationFactory"; } }

		/// <summary>
		/// Property that indicates whether or not a host context must already exist in order
		/// for epilogue/prologue events to be generated.
		/// </summary>
		public override Boolean MustHaveContext { get { return false; } }

		/// <summary>
		/// Indicates that methods should be instrumented using the
		/// <see cref="InstrumentedMethodBase" /> version of the
		/// reentry filtering mechanism.
		/// </summary>
		protected override bool ReEntryFilteringEnabled
		{
			// Reentry filtering is turned off for this instrumenter, so every invocation of the
			// constructor reaches Prologue and Epilogue.
			get { return false; }
		}

		#endregion

		#region Protected Instance Methods

		/// <summary>
		/// This method instruments the prologue phase of the instrumented
		/// <see cref="HttpApplicationFactory"/> constructor using the
		/// specified arguments.
		/// </summary>
		/// <param name="__this__">The <see cref="HttpApplicationFactory"/> instance under execution.</param>
		/// <param name="args">The arguments that were passed to the constructor.</param>
		/// <param name="directives">Custom instrumentation directives.</param>
		public override void Prologue(object __this__, object[] args, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_PROLOGUE, "HttpApplicationFactoryInstrumenter.Prologue(): Invoked.");

			// TryNotCriticalInit catches every exception, so a failed notice never stops the
			// factory constructor from running.
			TryNotCriticalInit();
		}

		/// <summary>
		/// This method instruments the epilogue phase of the instrumented
		/// <see cref="HttpApplicationFactory"/> constructor using the
		/// specified arguments.
		/// </summary>
		/// <param name="__this__">The <see cref="HttpApplicationFactory"/> instance under execution.</param>
		/// <param name="args">The arguments that were passed to the constructor.</param>
		/// <param name="returnValue">Ignored.</param>
		/// <param name="directives">Ignored.</param>
		public override void Epilogue(object __this__, object[] args, object returnValue, InstrumentationDirectives directives)
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EPILOGUE, "HttpApplicationFactoryInstrumenter.Epilogue(): Invoked.");
		}

		#endregion

		#region Private Data Members

		/// <summary>Scope metadata object.</summary>
		private static TracingScope Scope = new TracingScope("ValvaVio.Instrumentation.HttpApplicationFactoryInstrumenter", TracingScope.EVENT_ID_TYPE_HTTP_APPLICATION_FACTORY_INSTRUMENTER);

		#endregion

		#region Private Methods
		/// <summary>
		/// Attempt to perform non-critical tasks, like sending a
		/// notification of application pool recycle (start).
		/// </summary>
		private void TryNotCriticalInit()
		{
			Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, "HttpApplicationFactoryInstrumenter.TryNotCriticalInit(): Invoked.");

			try
			{
				// REST
				string accessKey = GetAccessKey(String.Format("{0}valvavio-global.conf", Environment.GetEnvironmentVariable("VALVAVIO_HOME_APM_DOTNET")));
				// When no key was found, the key is an empty string and the notice is still
				// posted.
				string requestData = String.Format("key={0}&message=Application+Pool+Recycled", accessKey);
				// ASCII is used for the body, so any non-ASCII character in the key is not sent as
				// written.
				byte[] buffer = Encoding.ASCII.GetBytes(requestData.ToString());

				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.tracing-collector.example/api-v2/log_message");
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				// ContentLength must be set before GetRequestStream and must equal the number of
				// bytes written, or the request fails.
				request.ContentLength = buffer.Length;

				// The stream is closed even when the write fails, which releases the connection.
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(buffer, 0, buffer.Length);
					stream.Flush();
					stream.Close();
				}

				// The reply is handled on a callback, so the constructor does not wait on the
				// network round trip.
				request.BeginGetResponse(new AsyncCallback(TLogCallback), request);
			}
			catch (Exception exc)
			{
				Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, String.Format("Failed while attempting to initialize non-critical tasks. {0}", exc.Message));
				Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, exc.StackTrace);
			}
		}

		private void TLogCallback(System.IAsyncResult result)
		{
			// AsyncState is the request passed to BeginGetResponse; any other state is ignored.
			if (result != null && result.AsyncState is HttpWebRequest)
			{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;

				try
				{
					// EndGetResponse throws on error status codes, and the outer catch logs those.
					HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
					string json = string.Empty;
					try
					{
						using (Stream stream = response.GetResponseStream())
						{
							using (MemoryStream resultStream = new MemoryStream())
							{
								Int32 count = 0;
								byte[] buffer = new byte[1024];
								
								do
								{
									// Read returns 0 only at the end of the stream, which ends the
									// loop; a short read still continues it.
									count = stream.Read(buffer, 0, buffer.Length);
									resultStream.Write(buffer, 0, count);
								}
								while (stream.CanRead && count > 0);

								// The reply is decoded as UTF-8 only after the whole body is
								// buffered, so a multi-byte character is never split across
								// chunks.
								json = Encoding.UTF8.GetString(resultStream.ToArray());
							}
						}
					}
					catch(Exception exc)
					{ 
						Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, String.Format("HttpApplicationFactoryInstrumenter.TLogCallback(): Failed to read response stream. {0}", exc.Message));
					}

					// If reading the body failed, the status is still logged with an empty JSON
					// field.
					Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_METHOD_TRACE, String.Format("log_message={0} {1} JSON={2}", ((int)response.StatusCode).ToString(), response.StatusDescription, json));
				}
				catch (Exception exc)
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_PROLOGUE_ERROR, String.Format("Failed while processing REST API response. {0}", exc.Message));
					Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, exc.StackTrace);
				}
			}
		}

		private string GetAccessKey(string configFile)
		{
			// The empty string is returned for a missing file, a read error, or no matching line.
			string accessKey = string.Empty;

			if (File.Exists(configFile))
			{
				try
				{
					string line = string.Empty;

					using (StreamReader sr = new StreamReader(configFile))
					while ((line = sr.ReadLine()) != null)
					{
						if (!String.IsNullOrEmpty(line))
						{
							// The lookbehind matches the text right after "tracelyzer.access_key="
							// up to the first whitespace, ignoring case. For example,
							// "Tracelyzer.Access_Key=abc123 x" yields "abc123".
							Match regexMatch = Regex.Match(line, @"(?<=tracelyzer.access_key=)(?<AccessKey>[^\s]+)", RegexOptions.IgnoreCase);

							if (regexMatch != null && !string.IsNullOrEmpty(regexMatch.Groups["AccessKey"].Value))
							{
								accessKey = regexMatch.Groups["AccessKey"].Value;
								Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_VALID_CONFIG_VALUE, "AccessKey found.");
								// Only the first matching line counts; later lines are not read.
								break;
							}
						}
					}
				}
				catch (Exception exc)
				{
					Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_ACCESS_KEY_REQUIRED, String.Format("HttpApplicationFactoryInstrumenter.GetAccessKey(): Failed while attempting to retrieve access key ('{0}'). {1}", configFile, exc.Message));
					Scope.Trace(TracingScope.LogLevel.Trace, TracingScope.EVENT_ID_EXCEPTION_STACK_TRACE, exc.StackTrace);
				}
			}
			else
			{
				// A missing file is logged as an error but does not throw, so the notice is still
				// posted without a key.
				Scope.Trace(TracingScope.LogLevel.Error, TracingScope.EVENT_ID_ACCESS_KEY_REQUIRED, String.Format("HttpApplicationFactoryInstrumenter.GetAccessKey(): File not found ('{0}').", configFile));
			}

			return accessKey;
		}
		#endregion
	}
}
