// Stand-in for the UTNotifications push plug-in: no push service. Initialize registers at once with a
// generated registration id; a host or test delivers notifications through ReceiveNotification.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UTNotifications
{
	public class ReceivedNotification
	{
		public readonly string title;
		public readonly string text;
		public readonly IDictionary<string, string> userData;

		public ReceivedNotification(string title, string text, IDictionary<string, string> userData = null)
		{
			this.title = title;
			this.text = text;
			this.userData = userData ?? new Dictionary<string, string>();
		}
	}

	public class Manager
	{
		public delegate void OnSendRegistrationIdHandler(string providerName, string registrationId);
		public delegate void OnNotificationsReceivedHandler(IList<ReceivedNotification> receivedNotifications);

		public static Manager Instance { get; } = new Manager();

		public event OnSendRegistrationIdHandler OnSendRegistrationId;
		public event OnNotificationsReceivedHandler OnNotificationsReceived;

		bool initialized;

		/// <summary>Raises OnSendRegistrationId once, with provider "FCM" and a new id.</summary>
		public bool Initialize(bool willHandleReceivedNotifications)
		{
			if (!initialized && OnSendRegistrationId != null)
				OnSendRegistrationId("FCM", Guid.NewGuid().ToString("N"));
			initialized = true;
			return true;
		}

		public bool NotificationsEnabled()
		{
			return true;
		}

		/// <summary>Host/test hook: a push notification arrives (heard only after Initialize).</summary>
		public void ReceiveNotification(ReceivedNotification notification)
		{
			if (initialized && OnNotificationsReceived != null)
				OnNotificationsReceived(new List<ReceivedNotification> { notification });
		}
	}
}
