/*
 * Holds the player's shop state: item definitions and purchase options parsed from a JSON shop
 * spec, the items the player owns, and a disk-backed list of store receipts waiting for server
 * verification. ProcessShopSpec fills itemTypes and purchaseOptions, then applies any owned-item
 * bytes that LoadItems had to hold back because item definitions were missing. BuyPurchaseOption
 * checks the shard balance, credits the item locally, records the spend through the manager's
 * packetiser and saves through the manager's update cache. Update is polled: it sends the stored
 * receipt at the head of the list for verification, one request at a time, and on completion
 * credits shards and raises onReceiptValidated.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace CubeData {
	public class PlayerData : NetworkAccess {
		public delegate void OnReceiptValidatedDelegate(int shards);

		/// <summary>
		/// Item definitions keyed by the id parsed from each shop-spec entry; the first definition
		/// for an id is kept and later duplicates are ignored.
		/// </summary>
		public Dictionary<int, ItemType> itemTypes = new Dictionary<int, ItemType>();
		/// <summary>
		/// Purchase options keyed by their own id; unlike itemTypes, a later option with the same
		/// id replaces the earlier one.
		/// </summary>
		private Dictionary<int, PurchaseOption> purchaseOptions = new Dictionary<int, PurchaseOption>();
		/// <summary>
		/// Owned items keyed by item-spec id, so at most one Item exists per definition and later
		/// purchases add to that same Item.
		/// </summary>
		private Dictionary<int, Item> m_items = new Dictionary<int, Item>();

		/// <summary>
		/// The in-flight verification request and the receipt it carries; a non-null request blocks
		/// new ones, and the stored string is what gets removed from the receipt list when the
		/// request finishes.
		/// </summary>
		private NetworkOperation m_verifyReceiptWWW = null;
		private string m_verifyReceiptString = null;
		/// <summary>
		/// Set to true after each local change to owned items (purchase, reset, reload from bytes);
		/// this class never sets it back to false.
		/// </summary>
		public bool needsReloading = false;

		private CubeManager manager;

        public PlayerData(CubeManager Manager)
            : base(Manager, "PLAYERDATA")
        {
			manager = Manager;
		}

		public struct PurchaseOption {
			public int PurchaseOptionId;
			public int ItemSpecificationId;
			public long Price;
			public int Quantity;
		}

		/// <summary>
		/// Each guard returns silently and leaves state untouched: an unknown option id, an option
		/// whose item definition is not loaded, or a balance below the price.
		/// </summary>
		public void BuyPurchaseOption(int purchaseOptionId) {

			if (!purchaseOptions.ContainsKey(purchaseOptionId)) {
				return;
			}

			PurchaseOption purchaseOption = purchaseOptions[purchaseOptionId];

			if (!itemTypes.ContainsKey(purchaseOption.ItemSpecificationId)) {
				return;
			}

			ItemType itemType = itemTypes[purchaseOption.ItemSpecificationId];

			// can we buy what were requesting to buy?
			long shards = Manager.NetShards;
			// Example: a balance of 90 against a price of 100 stops here; a balance of exactly 100
			// goes on to buy.
			if (shards < purchaseOption.Price) {
				return;
			}

			// get the item from our local storage, or if we're not currently possesed of one, make one
            Item item = GetItemWithItemSpecificationId(purchaseOption.ItemSpecificationId);
			if (item == null) {
                item = new Item(itemType);
				m_items[itemType.id] = item;
			}

			// The same instance id goes to the local credit and to the spend record below, so both
			// refer to one purchase.
			int purchaseInstanceId = Manager.TapPacketiser.GetNextPurchaseOptionInstanceId();

			// apply it locally
			item.AddPurchaseOption(purchaseInstanceId, purchaseOption.Quantity);

			Manager.TapPacketiser.SpendShards(purchaseOption.Price, purchaseOption.PurchaseOptionId, purchaseInstanceId);

			SaveItems();

			needsReloading = true;
		}

		public ItemType GetItemType(int itemTypeId)
		{
			if (!itemTypes.ContainsKey(itemTypeId)) {
				return null;
			}
			return itemTypes[itemTypeId];
		}
		public Item GetItemWithItemSpecificationId(int data_id)
		{
			if (!m_items.ContainsKey(data_id)) {
				return null;
			}
			return m_items[data_id];
		}
		/// <summary>
		/// Drops a receipt from the persisted list; returns false when it was not present, and then
		/// the file is not rewritten.
		/// </summary>
		public bool ReceiptVerified(string receipt)
		{
			return receiptPersister.RemoveReceipt(receipt);
		}
		/// <summary>
		/// Builds JSON object text by hand, one "type":"quantity" pair per kept item with both
		/// sides as strings, joined by commas; with no kept items the result is {}.
		/// </summary>
		public String GetInventoryString()
		{
			string inventory = "{";
			bool firstItem = true;
			
			foreach (Item i in m_items.Values) {
				// An item is skipped only when both counts are zero; one with quantity 0 but time
				// left is still listed, with quantity "0".
				if (i.quantity == 0 && i.timeRemaining == 0) {
					continue;
				}

				// firstItem puts commas only between entries, never before the first or after the
				// last.
				if (!firstItem) {
					inventory += ",";
				} else {
					firstItem = false;
				}
				inventory += "\"" + i.ItemType.ToString() + "\":\"" + i.quantity.ToString() + "\"";
			}
			inventory += "}";

			return inventory;
		}

		/// <summary>
		/// Receipts persisted one per line in receiptLog.txt under Application.persistentDataPath;
		/// list order is file order, and TopEntry exposes the first line.
		/// </summary>
		public class ReceiptList
		{
			private List<string> m_list;

			public ReceiptList()
			{
				m_list = new List<string>();

				// Any read failure, including a missing file, is swallowed and leaves the list
				// empty.
				try {

					string[] entries = System.IO.File.ReadAllLines(this.ReceiptLog);
					if (entries.Length > 0) {
						m_list.AddRange(entries);
					}
				} catch {}
			}

			/// <summary>
			/// Rewrites the whole file from the list, so after each successful removal the file
			/// matches m_list.
			/// </summary>
			private void PersistToDisk()
			{
				using (System.IO.StreamWriter outputFile = System.IO.File.CreateText(this.ReceiptLog)) {
                    foreach (string item in m_list)
                    {
						outputFile.WriteLine(item);
					}
				}
			}


			public string ReceiptLog
			{
				get { return Application.persistentDataPath + @"/receiptLog.txt"; }
			}

			/// <summary>
			/// List.Remove takes only the first matching line, so a receipt stored twice needs two
			/// removals.
			/// </summary>
			public bool RemoveReceipt(string receipt)
			{
				bool performedRemove = false;
				performedRemove = m_list.Remove(receipt);

				if (performedRemove) {
					this.PersistToDisk();
				}

				return performedRemove;
			}

			public bool HasEntries
			{
				get { return m_list.Count > 0; }
			}

			/// <summary>
			/// Indexes the first element and throws on an empty list; Update checks HasEntries
			/// before reading it.
			/// </summary>
			public string TopEntry
			{
				get { return m_list[0]; }
			}
		}


		private ReceiptList receiptPersister = new ReceiptList();

		/// <summary>
		/// Polling step: starts at most one verification request, and finishes it on a later call
		/// once it reports IsDone.
		/// </summary>
		public void Update()
		{
			// A request starts only when none is in flight, a receipt is waiting and the manager's
			// meta downloader is active; with NetworkEnabled false the receipt simply waits.
			if (m_verifyReceiptWWW == null && receiptPersister.HasEntries && manager.CubeMetaDownloader.Active ) {
				string receipt = receiptPersister.TopEntry;

				if (NetworkEnabled && m_verifyReceiptWWW == null) 
				{
                    WWWForm wwwform = new WWWForm();
                    // The receipt text is posted in form field "rc" to the VerifyPurchase
                    // endpoint.
                    wwwform.AddField("rc", receipt);
                    m_verifyReceiptWWW = GetWWW(Api.VerifyPurchase, "verify_purchase", wwwform);

					m_verifyReceiptString = receipt;
				}
			}

			if (m_verifyReceiptWWW != null && m_verifyReceiptWWW.IsDone) {
				int shardsToAdd = 0;
				try
				{
					ServerResponse response = SafeExtractResponse(m_verifyReceiptWWW);

					// The receipt is removed as soon as a response is extracted, before "su" is
					// checked, so a reply lacking a usable "su" still consumes the receipt and
					// credits nothing.
					ReceiptVerified(m_verifyReceiptString);

					if (!response.Parameters.ContainsKey("su"))
						throw new BadServerResponseException("Authentication response did not encode all parameters");


					// "su" must be a string holding an Int32, e.g. "25" adds 25 shards; a failed
					// TryParse leaves shardsToAdd at 0.
					if (Int32.TryParse(response.Parameters["su"] as string, out shardsToAdd))	{



						manager.TempAddToNetShards(shardsToAdd);

					} else {
						throw new BadServerResponseException("Authentication response did not encode the right parameter"); 
					}
				} 
				catch (ServerSpecifiedError)
				{
					ReceiptVerified(m_verifyReceiptString);
				} 
				catch (BadServerResponseException)
				{
				}
				// Listeners are called for every finished request, with 0 when nothing was
				// credited.
				if (receiptValidatedDelegate != null) {
				    receiptValidatedDelegate(shardsToAdd);
				}
				// Disposing and nulling the request is what lets the next Update start another.
				m_verifyReceiptWWW.Dispose();
                m_verifyReceiptWWW = null;
			}
		}
		private OnReceiptValidatedDelegate receiptValidatedDelegate;
		
		/// <summary>
		/// Explicit accessors forward to the private delegate that Update invokes.
		/// </summary>
		public event OnReceiptValidatedDelegate onReceiptValidated {
			add {
				receiptValidatedDelegate += value;
			}
			remove {
				receiptValidatedDelegate -= value;
			}
		}








		/// <summary>
		/// Serialized owned-item bytes waiting to be applied; null means nothing is pending, which
		/// is what IsSynced reports.
		/// </summary>
		private byte[] m_pendingItems;
		/// <summary>
		/// Set only after ProcessShopSpec has walked both spec arrays to the end.
		/// </summary>
		private bool m_itemTypesLoaded = false;

		public List<Item> items
		{
			// Returns a new list on each call, so adding or removing entries does not change owned
			// items, though the Item objects themselves are shared.
			get { return new List<Item>(m_items.Values); }
		}

		/// <summary>
		/// Layout: an Int32 count, then for each item its ItemType followed by that item's
		/// SerialisePurchaseStatus output; ProcessPendingItems reads the same shape back with an
		/// Int32 id per item.
		/// </summary>
		public byte[] GetItemUsageState()
		{
			byte[] return_data = null;
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream)) {

					writer.Write(m_items.Count);

					foreach (Item itemData in m_items.Values) {
						writer.Write(itemData.ItemType);
						itemData.SerialisePurchaseStatus(writer);
					}
				}
				return_data = stream.ToArray();
			}
			return return_data;
		}
		public void SaveItems()
		{
			manager.UpdateCache.Save();
		}

        /// <summary>
        /// Clears owned items and saves the empty state at once.
        /// </summary>
        public void DebugResetItemData()
        {
            m_items.Clear();
            this.manager.UpdateCache.Save();
			needsReloading = true;
        }

		internal bool IsSynced { get { return m_pendingItems == null; } }

		/// <summary>
		/// Replaces all owned items with those in m_pendingItems. An empty array only clears the
		/// items; a parse exception is swallowed, keeping whatever items were read before it. Once
		/// started with non-null bytes, the pending bytes are cleared in every case.
		/// </summary>
		private void ProcessPendingItems()
		{
			if (m_pendingItems == null) {
				return;
			}

			// Clearing first makes the bytes the full owned set rather than a change to it.
			m_items.Clear();

            if (m_pendingItems.Length > 0) {
                try 
                {
					using (MemoryStream ms = new MemoryStream(m_pendingItems))
					{
						using(BinaryReader r = new BinaryReader(ms))
						{
							int itemCount = r.ReadInt32();

							for(int i = 0; i < itemCount; ++i)
							{
								int itemId = r.ReadInt32();
                                // GetItemType returns null for an id with no definition; LoadItems
                                // holds back non-empty item lists until ProcessShopSpec has loaded
                                // definitions.
                                Item item = new Item(GetItemType(itemId));
								m_items[itemId] = item;
								item.DeserialisePurchaseStatus(r);
							}
						}
					}
                } catch (Exception) {}
				needsReloading = true;
            }

			m_pendingItems = null;
		}


		/// <summary>
		/// True when the bytes can be applied now: definitions are loaded, nothing is pending, the
		/// bytes are empty, or the leading Int32 count is 0. Example: bytes with count 3 before any
		/// shop spec give false and the data waits.
		/// </summary>
		private bool CanPendingItemsBeProcessed
		{
			get {
				if (m_itemTypesLoaded) {
					return true;
				}
				if (m_pendingItems == null ) {
					return true;
				}
				if (m_pendingItems.Length == 0) {
					return true;
				}
				using(MemoryStream ms = new MemoryStream(m_pendingItems))
				{
					using(BinaryReader r = new BinaryReader(ms))
					{
						int itemCount = r.ReadInt32();
						bool shouldSkipDueToNoItemDefs = itemCount != 0;
						return !shouldSkipDueToNoItemDefs;
					}
				}
			}
		}

		/// <summary>
		/// Stores the bytes as pending, replacing any earlier unprocessed ones, and applies them at
		/// once when possible; otherwise ProcessShopSpec applies them after loading definitions.
		/// </summary>
		internal void LoadItems(byte[] data)
		{
			m_pendingItems = data;
			if (CanPendingItemsBeProcessed) {
				this.ProcessPendingItems();
			}
		}


		/// <summary>
		/// Builds one ItemType from a spec entry. Missing keys, a non-numeric id, an already known
		/// id, or non-numeric du, pl or ch make it return with no change.
		/// </summary>
		private void ProcessShopSpecItem(Hashtable Parameters) {

			if (
				!Parameters.ContainsKey("te") || 
				!Parameters.ContainsKey("ic") || 
				!Parameters.ContainsKey("du") ||
				!Parameters.ContainsKey("pl") ||
				!Parameters.ContainsKey("ch") ||
				!Parameters.ContainsKey("id")) {
				return;
			}

			int id = 0;
			if (!Int32.TryParse(Parameters["id"].ToString(), out id)) {
				return;
			}
            
			if (itemTypes.ContainsKey(id)) {
                return;
            }

			string icon = Parameters["ic"] as string;
			string tags = Parameters["te"] as string;
			string durationString = Parameters["du"].ToString();
			string playableString = Parameters["pl"].ToString();
			string chargeableString = Parameters["ch"].ToString();

			// Tags are space-separated, and each one becomes one byte.
			string[] tagStrings = tags.Split(' ');

			// The icon is base64 text; malformed text throws FormatException, which leaves through
			// ProcessShopSpec.
			byte[] tagIcon = Convert.FromBase64String(icon);
			byte[] tagTags = new byte[tagStrings.Length];

			for (int i = 0; i < tagStrings.Length; ++i)
			{
				// Entries shorter than two characters become 0; longer ones use only their first
				// two characters, read as uppercase hex digits. Example: "1F" gives 1*16 +
				// ('F'-'A'+10 = 15) = 31, i.e. 0x1F.
				if( tagStrings[i] ==null || tagStrings[i].Length < 2)
				{
					tagTags[i] = 0x00;
				}
				else {
					int hex = 0x00;

					if( tagStrings[i][0] >= '0' && tagStrings[i][0] <= '9')
					{
						hex += tagStrings[i][0] - '0';
					}
					else {
						hex += tagStrings[i][0] - 'A' + 0xA;
					}
					hex = hex * 16;

					if( tagStrings[i][1] >= '0' && tagStrings[i][1] <= '9')
					{
						hex += tagStrings[i][1] - '0';
					}
					else {
						hex += tagStrings[i][1] - 'A' + 0xA;
					}
					
					tagTags[i] = (byte) hex;
				}
			}

			int duration = 0;
            int playable = 0;
			int chargeable = 0;
			if (!Int32.TryParse(durationString, out duration) || 
				!Int32.TryParse(playableString, out playable) ||
				!Int32.TryParse(chargeableString, out chargeable))
			{
				return;
			}

            // Only the exact value 1 counts as true; 0, 2 or -1 all give false.
            bool isPlayable = playable == 1;
			bool isChargeable = chargeable == 1;

            CubeData.ItemType itemType = new CubeData.ItemType(id, tagIcon, tagTags, duration, isPlayable, isChargeable);

			itemTypes.Add(id, itemType);

            // An owned item whose timeRemaining is -1 takes this definition's duration, e.g. -1
            // becomes 3600 when du is "3600".
            Item item = this.GetItemWithItemSpecificationId(id);
			if (item != null && item.timeRemaining == -1) {
                item.timeRemaining = duration;
			}
		}

		/// <summary>
		/// Any missing or unparseable field, signalled by HashtableParseException, drops the whole
		/// option.
		/// </summary>
		private void ProcessPurchaseOption(Hashtable parameters) {

			PurchaseOption purchaseOption = new PurchaseOption();
			try {
				HashtableExtensions.ExpectInt32Parameter(parameters, "id", ref purchaseOption.PurchaseOptionId);
				HashtableExtensions.ExpectInt32Parameter(parameters, "item_data_id", ref purchaseOption.ItemSpecificationId);
				HashtableExtensions.ExpectInt64Parameter(parameters, "price", ref purchaseOption.Price);
				HashtableExtensions.ExpectInt32Parameter(parameters, "quantity", ref purchaseOption.Quantity);
			} catch (HashtableExtensions.HashtableParseException) {
				return;
			}

			purchaseOptions[purchaseOption.PurchaseOptionId] = purchaseOption;
			
		}
		/// <summary>
		/// Decodes UTF-8 JSON and applies all ItemSpecs before any PurchaseOptions.
		/// </summary>
		internal void ProcessShopSpec(byte[] encodedShopSpec) {
			try
			{
				string jsonString = System.Text.Encoding.UTF8.GetString(encodedShopSpec);

				Hashtable metaTable = MiniJSON.jsonDecode(jsonString) as Hashtable;
				if (metaTable == null) {
					return;
				}

				ArrayList itemSpecs = metaTable["ItemSpecs"] as ArrayList;
				if (itemSpecs == null) {
					return;
				}

				// This local shadows the purchaseOptions field; the field is filled through
				// ProcessPurchaseOption.
				ArrayList purchaseOptions = metaTable["PurchaseOptions"] as ArrayList;
				if (purchaseOptions == null) {
					return;
				}

				foreach (object obSpec in itemSpecs) {

					Hashtable tableSpec = obSpec as Hashtable;
					// A non-table entry stops the whole parse, leaving later entries unapplied and
					// definitions marked not loaded.
					if (tableSpec == null) {
						return;
					}

					this.ProcessShopSpecItem(tableSpec);
				}

				foreach (object obP in purchaseOptions) {

					Hashtable tablePurchaseOptions = obP as Hashtable;
					if (tablePurchaseOptions == null) {
						return;
					}

					this.ProcessPurchaseOption(tablePurchaseOptions);
				}

			} finally {
				
				this.SaveItems();
			}

			// Reached only when both arrays were walked to the end; only then are held-back
			// owned-item bytes applied.
			m_itemTypesLoaded = true;

			this.ProcessPendingItems();
		}
	}
}
