/*
 * Uploads queued notification tokens one at a time as hex text while the manager reports
 * registered and active; Update, called repeatedly, either starts a request or finishes the one in
 * flight.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace CubeData {
	public class RemoteNotificationTokenUploader : NetworkAccess
	{
		private NetworkOperation m_www = null;
		private Queue<byte[]> m_queue = new Queue<byte[]>();
		/// <summary>
		/// Earliest local time for the next attempt; it starts at construction time, so the first
		/// upload is not delayed.
		/// </summary>
		private DateTime m_wait = DateTime.Now;
		
		static readonly int RETRY_PERIOD_SECONDS = 10;
		
		public RemoteNotificationTokenUploader(CubeManager cubeManager) : base(cubeManager, "REMOTE_NOTIFICATION_TOKEN_UPLOADER")
		{
			
		}
		
		
		public void Update()
		{
			if (m_www == null)
			{
				if (DateTime.Now.Subtract (m_wait).TotalSeconds > 0 && m_queue.Count>0 && Manager.RegisteredAndActive)
				{
					WWWForm form = new WWWForm();
					
					byte[] token = m_queue.Peek();
					// BitConverter gives "AB-01"; removing the dashes sends "AB01".
					string encodedToken = BitConverter.ToString(token).Replace("-", string.Empty);
					
					form.AddField("NotificationToken", encodedToken);
					m_www = GetWWW(Api.RemoteNotificationTokenUpload, "remote_notification_token_upload", form);
				}
			} else if (m_www.IsDone) {
				try
				{
					ServerResponse response = SafeExtractResponse(m_www);
					
					// The token leaves the queue only after a response is extracted; any exception
					// keeps it at the head and delays the retry by RETRY_PERIOD_SECONDS.
					m_queue.Dequeue();
					
				} catch (Exception) {
					m_wait = DateTime.Now.AddSeconds (RETRY_PERIOD_SECONDS);
				}
				m_www.Dispose();
				m_www = null;
			}
		}
	}
}
