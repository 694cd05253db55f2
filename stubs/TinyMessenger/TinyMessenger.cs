// Stand-in for the TinyMessenger source package (outside code no registry here serves), compiled
// into the app: the message hub and generic message the app calls. Publish delivers at once, on
// the publisher's thread, to every subscriber of the message's type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TinyMessenger
{
	public class GenericTinyMessage<TContent>
	{
		public GenericTinyMessage(object sender, TContent content)
		{
			Sender = sender;
			Content = content;
		}

		public object Sender { get; }
		public TContent Content { get; }
	}

	public interface ITinyMessengerHub
	{
		void Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class;
		void Publish<TMessage>(TMessage message) where TMessage : class;
	}

	public sealed class TinyMessengerHub : ITinyMessengerHub
	{
		private readonly List<KeyValuePair<Type, Action<object>>> _subscriptions = new List<KeyValuePair<Type, Action<object>>>();

		public void Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class
		{
			lock (_subscriptions)
			{
				_subscriptions.Add(new KeyValuePair<Type, Action<object>>(typeof(TMessage), m => deliveryAction((TMessage)m)));
			}
		}

		public void Publish<TMessage>(TMessage message) where TMessage : class
		{
			List<Action<object>> receivers;
			lock (_subscriptions)
			{
				receivers = _subscriptions.Where(s => s.Key.IsInstanceOfType(message)).Select(s => s.Value).ToList();
			}
			foreach (var receiver in receivers)
			{
				receiver(message);
			}
		}
	}
}
