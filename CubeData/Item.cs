/*
 * Tracks the stock of one item type as a FIFO queue of purchases, each with an instance id and a
 * quantity. The total quantity and the remaining use time rise as purchases are added and fall as
 * the oldest purchases are consumed through either setter. The state is written to and read from a
 * binary stream in one fixed field order.
 */
using System;
using System.Collections.Generic;

namespace CubeData
{
	public class Item
	{
		private ItemType m_itemType;
		private int m_quantity;
		private float m_timeRemaining;
		
		private Queue<PurchaseOption> m_purchaseOptions = new Queue<PurchaseOption>();
		
		private class PurchaseOption {
			public int PurchaseInstanceId;
			public int Quantity;
			
			public PurchaseOption(int purchaseInstanceId, int quantity) {
				PurchaseInstanceId = purchaseInstanceId;
				Quantity = quantity;
			}
		}
		
		public Item(ItemType itemType)
		{
			m_itemType = itemType;
			m_quantity = 0;
			m_timeRemaining = 0;
		}

		internal void AddPurchaseOption(int purchaseInstanceId, int quantity) {
			m_purchaseOptions.Enqueue (new PurchaseOption(purchaseInstanceId, quantity));
			m_quantity += quantity;
			// Each unit adds timeToUse, so 3 units at 2.5 add 7.5.
			m_timeRemaining += quantity * m_itemType.timeToUse;
		}

		internal void SerialisePurchaseStatus(System.IO.BinaryWriter bw) {
			bw.Write (m_quantity);
			// Written as a double and read back as a double, then narrowed to float; the field
			// order must match DeserialisePurchaseStatus.
			bw.Write ((double)m_timeRemaining);
			bw.Write (m_purchaseOptions.Count);
			foreach (PurchaseOption p in m_purchaseOptions) {
				bw.Write(p.PurchaseInstanceId);
				bw.Write (p.Quantity);
			}
		}

		/// <summary>
		/// The totals are overwritten, while purchases are appended to any already queued.
		/// </summary>
		internal void DeserialisePurchaseStatus(System.IO.BinaryReader br) {
			m_quantity = br.ReadInt32();
			m_timeRemaining =(float)br.ReadDouble();
			int c = br.ReadInt32 ();
			for (int p = 0; p < c; ++p) {
				int purchaseInstanceId = br.ReadInt32();
				int quantity = br.ReadInt32();
				m_purchaseOptions.Enqueue(new PurchaseOption(purchaseInstanceId, quantity));
			}
		}

		public int ItemType {
			get {
				return m_itemType.id;
			}
		}

		public int CurrentPurchaseInstance {
			get {
				if (m_purchaseOptions.Count > 0) {
					return m_purchaseOptions.Peek().PurchaseInstanceId;
				}
				return 0;
			}
		}

		public int quantity {
			get {
				return m_quantity;
			}
			// Only lowers the quantity: a value at or above the current one gives a dequeue of
			// zero or less, and nothing changes.
			set {
				int dequeue = m_quantity - value;
				DequeuePurchaseOptions(dequeue);
			}
		}

		/// <summary>
		/// Consumes the oldest purchases first. With the queue [(7,2),(9,5)], dequeuing 3 removes
		/// purchase 7 and leaves 4 in purchase 9; time drops by 3 times timeToUse.
		/// </summary>
		private void DequeuePurchaseOptions(int dequeue) {
			while (dequeue > 0 && m_purchaseOptions.Count > 0) {
				PurchaseOption p = m_purchaseOptions.Peek ();
				int dequeuing = Math.Min (dequeue, p.Quantity);
				dequeue -= dequeuing;
				m_quantity -= dequeuing;
				p.Quantity -= dequeuing;
				m_timeRemaining -= (dequeuing * m_itemType.timeToUse);
				if (p.Quantity == 0) {
					m_purchaseOptions.Dequeue();
				}
			}
		}
		
		public float timeRemaining {
			get {
				return m_timeRemaining;
			}
			set {
				// Only decreases apply. With timeToUse 2 and a value of 5, ceil(2.5) keeps 3
				// units, and the time is then set to exactly 5.
				if (value < m_timeRemaining) {
					value = Math.Max (0,value);
					int quantity = (int) Math.Ceiling(value / m_itemType.timeToUse);

					DequeuePurchaseOptions(m_quantity - quantity);
					m_timeRemaining = value;
				}
			}
		}
	}
	public class ItemType {
		public int id;
		public byte[] image;
		public byte[] template;
		public float timeToUse;
		public bool placeable;
		public bool isChisel;

		public ItemType(int thisid, byte[] thisImage, byte[] thisTemplate, float thisTimeToUse, bool thisPlaceable, bool thisIsChisel) {
			id = thisid;
			image = thisImage;
			template = thisTemplate;
			timeToUse = thisTimeToUse;
			placeable = thisPlaceable;
			isChisel = thisIsChisel;
		}

	}
}
