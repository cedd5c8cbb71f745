namespace CpcpServiceLibrary
{
	/// <summary>
	/// Object class to contain the logging configuration for the service
	/// </summary>
	public class LoggingConfiguration
	{
		/// <summary>
		/// Whether or not logging is enabled
		/// </summary>
		public bool loggingEnabled { get; set; }

		/// <summary>
		/// The path/filename for the log file
		/// </summary>
		public string logFilePathName {get; set; }
	}

}
