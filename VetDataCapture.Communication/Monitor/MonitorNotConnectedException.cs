/*
 * Raised by RecordSource.ListenForTransfer when the modem's Connect returns false, with a message
 * naming the monitor. The other constructors follow the standard exception pattern, including
 * serialization.
 */
using System;
using System.Runtime.Serialization;

namespace VetDataCapture.Communication.Monitor
{
	[Serializable]
	public class MonitorNotConnectedException : Exception
	{
		public MonitorNotConnectedException()
		{
		}

		public MonitorNotConnectedException(string message) : base(message)
		{
		}

		public MonitorNotConnectedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected MonitorNotConnectedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
