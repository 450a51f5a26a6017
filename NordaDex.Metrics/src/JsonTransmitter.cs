/*
 * Posts a JSON string over HTTP to a fixed telemetry endpoint and reports success only for a 200
 * OK reply; any exception during the request counts as failure.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using NordaDex.Core.Logging;

namespace NordaDex.Metrics
{
	public class JsonTransmitter
	{
		private const string REQUEST_METHOD = "POST";
		private const string REQUEST_CONTENT_TYPE = "application/json";
		/// <summary>
		/// Milliseconds; HttpWebRequest applies it to both obtaining the request stream and waiting
		/// for the response.
		/// </summary>
		private const int REQUEST_TIMEOUT = 30000;

		private readonly Uri ludpService;

		public JsonTransmitter()
		{
			ludpService = new Uri("https://telemetry.example/PCJson");
		}

		public bool Send(string content)
		{
			// Empty content is reported as sent without any request, so callers neither cache nor
			// retry it.
			if (string.IsNullOrEmpty(content))
			{
				return true;
			}

			try
			{
				// The full payload, including the hashed device Id, goes to the log at Info level.
				Logger.Info("Metrics content = " + content);

				return SendToLudp(content);
			}
			catch (Exception ex)
			{
				Logger.Info("Exception caught in LogEvent " + ex.Message);
			}

			return false;
		}

		private bool SendToLudp(string text)
		{
			var httpWebRequest = (HttpWebRequest)WebRequest.Create(ludpService);
			var bytes = Encoding.UTF8.GetBytes(text);
			httpWebRequest.ContentLength = bytes.Length;
			httpWebRequest.Method = REQUEST_METHOD;
			httpWebRequest.ContentType = REQUEST_CONTENT_TYPE;
			httpWebRequest.Timeout = REQUEST_TIMEOUT;
			// Disables the Expect: 100-continue handshake so the headers and body go out without
			// waiting for an interim reply.
			httpWebRequest.ServicePoint.Expect100Continue = false;

			using (System.IO.Stream requestStream = httpWebRequest.GetRequestStream())
			{
				requestStream.Write(bytes, 0, bytes.Length);
			}

			// GetResponse throws WebException for error statuses, which Send catches and turns
			// into false; other success codes such as 204 also return false.
			using (var webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
			{
				var status = webResponse.StatusCode;
				Logger.Info($"Status from webResponse: {status}");
				return status == HttpStatusCode.OK;
			}
		}
	}
}
