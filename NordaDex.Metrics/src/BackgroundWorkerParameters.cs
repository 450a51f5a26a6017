/*
 * Read-only holder for one event's key/value data and two format flags, passed to DoLogEvent
 * either directly or as a BackgroundWorker's argument.
 */
using System.Collections.Generic;

namespace NordaDex.Metrics
{
	sealed internal class BackgroundWorkerParameters
	{
		public BackgroundWorkerParameters(Dictionary<string, string> eventData, bool formatData, bool useNewFormat)
		{
			EventData = eventData;
			FormatData = formatData;
			UseNewFormat = useNewFormat;
		}

		public Dictionary<string, string> EventData { get; }
		public bool FormatData { get; }
		public bool UseNewFormat { get; }
	}
}
