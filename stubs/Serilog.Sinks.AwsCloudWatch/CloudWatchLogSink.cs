// Stand-in for Serilog.Sinks.AwsCloudWatch, which no registry here serves: a sink that hands its
// events in batches to an AmazonCloudWatchLogsClient. Batching, the queue limit and the flush when
// the logger is disposed are the served Serilog.Sinks.PeriodicBatching's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.CloudWatchLogs;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.PeriodicBatching;

namespace Serilog.Sinks.AwsCloudWatch {
	public class CloudWatchSinkOptions {
		public string LogGroupName { get; set; }
		public ITextFormatter TextFormatter { get; set; }
		public LogEventLevel MinimumLogEventLevel { get; set; }
		public int BatchSizeLimit { get; set; }
		public int QueueSizeLimit { get; set; }
		public TimeSpan Period { get; set; }
		public bool CreateLogGroup { get; set; }
		public DefaultLogStreamProvider LogStreamNameProvider { get; set; }
		public int RetryAttempts { get; set; }
	}

	public class DefaultLogStreamProvider {
		public string GetLogStreamName() => $"{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}_{Guid.NewGuid():N}";
	}

	public class CloudWatchLogSink : IBatchedLogEventSink {
		private readonly AmazonCloudWatchLogsClient client;
		private readonly CloudWatchSinkOptions options;
		private readonly string logStreamName;
		private bool logGroupCreated;

		public CloudWatchLogSink(AmazonCloudWatchLogsClient client, CloudWatchSinkOptions options) {
			this.client = client;
			this.options = options;
			logStreamName = options.LogStreamNameProvider.GetLogStreamName();
		}

		/// <summary>
		/// A failed write is tried again up to RetryAttempts times before the batch is given up.
		/// </summary>
		public async Task EmitBatchAsync(IEnumerable<LogEvent> batch) {
			if (options.CreateLogGroup && !logGroupCreated) {
				await client.CreateLogGroupAsync(new CreateLogGroupRequest { LogGroupName = options.LogGroupName });
				logGroupCreated = true;
			}

			var request = new PutLogEventsRequest {
				LogGroupName = options.LogGroupName,
				LogStreamName = logStreamName,
				LogEvents = batch.Select(Render).ToList()
			};
			for (var attempt = 0; ; attempt++) {
				try {
					await client.PutLogEventsAsync(request);
					return;
				}
				catch (Exception) when (attempt < options.RetryAttempts) {
				}
			}
		}

		public Task OnEmptyBatchAsync() => Task.CompletedTask;

		private InputLogEvent Render(LogEvent logEvent) {
			var writer = new StringWriter();
			options.TextFormatter.Format(logEvent, writer);
			return new InputLogEvent { Message = writer.ToString().TrimEnd() };
		}
	}

	public static class AwsCloudWatchConfigurationExtension {
		/// <summary>
		/// Events below the options' MinimumLogEventLevel are dropped.
		/// </summary>
		public static LoggerConfiguration AmazonCloudWatch(this LoggerSinkConfiguration loggerConfiguration,
			CloudWatchSinkOptions options, AmazonCloudWatchLogsClient cloudWatchClient) {
			var batchingOptions = new PeriodicBatchingSinkOptions {
				BatchSizeLimit = options.BatchSizeLimit,
				Period = options.Period,
				QueueLimit = options.QueueSizeLimit
			};
			return loggerConfiguration.Sink(new PeriodicBatchingSink(new CloudWatchLogSink(cloudWatchClient, options), batchingOptions),
				options.MinimumLogEventLevel);
		}
	}
}
