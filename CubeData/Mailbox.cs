/*
 * A blocking queue between threads. Each Enqueue adds one item and releases the semaphore once, so
 * each Dequeue wait is matched by exactly one item.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CubeData
{
	public class Mailbox<T>
	{
		private bool m_decomissioned;
		
		private Queue<T> m_queue = new Queue<T>();
		
		private Semaphore m_queueItems = new Semaphore(0, Int32.MaxValue);
		
		public Mailbox ()
		{
		}
		
		public void Enqueue(T item) {
			lock (this) {
				m_queue.Enqueue (item);
				m_queueItems.Release();
			}
		}
		
		public T Dequeue() {
			m_queueItems.WaitOne ();
			T item;
			lock (this) {
				if (m_decomissioned) {
					// Re-releasing passes the signal on, so other waiting threads also wake and
					// throw.
					m_queueItems.Release();
					throw (new MailboxDecomissionedException());
				}
				if (m_queue.Count <= 0) {
					throw new Exception("Expecting queue to have at least one item!");
				}
				item = m_queue.Dequeue ();
			}
			
			return item;
		}
	}
	
	public class MailboxDecomissionedException: Exception
	{
		public MailboxDecomissionedException()
		{
		}
	}
}
