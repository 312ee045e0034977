// Stand-in for AWSSDK.CloudWatchLogs, which no registry here serves and whose service can't be
// reached: it keeps the CloudWatch Logs service on this machine, a log group as a folder and a
// stream as a file, one event a line, under <temp folder>/cloudwatchlogs/<region>.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Amazon.CloudWatchLogs {
	public class AmazonCloudWatchLogsClient {
		private readonly string serviceFolder;

		/// <summary>
		/// Any keys are taken: no account stands behind this stand-in.
		/// </summary>
		public AmazonCloudWatchLogsClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region) {
			serviceFolder = Path.Combine(Path.GetTempPath(), "cloudwatchlogs", region.SystemName);
		}

		public Task CreateLogGroupAsync(CreateLogGroupRequest request) =>
			Task.Run(() => Directory.CreateDirectory(GroupFolder(request.LogGroupName)));

		/// <summary>
		/// Fails with DirectoryNotFoundException when the group was never created.
		/// </summary>
		public Task PutLogEventsAsync(PutLogEventsRequest request) =>
			Task.Run(() => File.AppendAllLines(Path.Combine(GroupFolder(request.LogGroupName), request.LogStreamName),
				request.LogEvents.Select(e => e.Message)));

		private string GroupFolder(string logGroupName) => Path.Combine(serviceFolder, logGroupName.TrimStart('/'));
	}

	public class CreateLogGroupRequest {
		public string LogGroupName { get; set; }
	}

	public class PutLogEventsRequest {
		public string LogGroupName { get; set; }
		public string LogStreamName { get; set; }
		public List<InputLogEvent> LogEvents { get; set; }
	}

	public class InputLogEvent {
		public string Message { get; set; }
	}
}
