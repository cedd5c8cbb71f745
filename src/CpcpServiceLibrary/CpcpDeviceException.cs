using System;

namespace CpcpServiceLibrary
{
	/// <summary>
	/// Exception thrown by CpcpDevice when a parameter is invalid or a device operation fails
	/// </summary>
	public class CpcpDeviceException : Exception
	{
		public CpcpDeviceException(string message) : base(message)
		{
		}

		public CpcpDeviceException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
