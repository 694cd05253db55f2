/*
 * Hands event handlers the task that completes with the transferred records, or that ends
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VetDataCapture.Communication.Data;

namespace VetDataCapture.Communication
{
	[Serializable]
	public class TransferInitiatedEventArgs : EventArgs
	{
		public Task<IEnumerable<Record>> TransferTask { get; }

		public TransferInitiatedEventArgs(Task<IEnumerable<Record>> task)
		{
			TransferTask = task;
		}
	}
}
