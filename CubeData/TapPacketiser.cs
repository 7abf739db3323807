/*
 * Batches player actions such as cubelet taps, bonuses and purchases into binary packets, hands
 * them to a background cache writer, and keeps a running local shard total in player preferences.
 * TapPacketiser keeps Tap objects and prebuilt byte arrays in one FIFO queue. FlushLocalQueue
 * drains that queue through ConstructTapPacket only while UpdateCache.IsSynced, merging runs of
 * taps into one compressed "REV8" packet and passing other entries through unchanged. UpdateCache
 * posts commands to a mailbox served by its own thread and counts commands in and out so callers
 * can wait for it to drain. It hands recovered item data back to the caller's thread in Update,
 * and TwitterFeed polls a search feed and buffers formatted message strings.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace CubeData
{	
	public class TapPacketiser
	{
		/// <summary>
		/// A byte buffer plus the count of valid bytes in it; Buffer is often the shared m_buffer,
		/// so its contents hold only until the next Construct* call.
		/// </summary>
		private struct Packet
		{
			public byte[] Buffer;
			public int Length;
			
			public Packet(byte[] buffer, int length)
			{
				Buffer = buffer;
				Length = length;
			}
		}		
		/// <summary>
		/// One recorded hit with the state fields that ConstructTapPacket delta-encodes; shards is
		/// the running local total just after this hit was counted.
		/// </summary>
		private class Tap
		{
			public int d;
			public int f;
			public int x;
			public int y;
			public int s;
			public int i;
			public long shards;
			
			public Tap(int dimen, int face, int xpos, int ypos, int scoreMultiplier, int toolInstanceId, long currentShardCount)
			{
				d = dimen;
				f = face;
				x = xpos;
				y = ypos;
				s = scoreMultiplier;
				i = toolInstanceId;
				shards = currentShardCount;
			}
		}	
		
		/// <summary>
		/// Holds Tap instances and already-copied byte[] packets in arrival order;
		/// ConstructTapPacket checks the type at the head to decide how to emit it.
		/// </summary>
		private Queue<object> m_tapRequests = new Queue<object> ();
		
		/// <summary>
		/// Clears stored state first when AutoClearCacheOnInit is set, so the restore calls that
		/// follow read the cleared keys; the purchase option id keeps its field value of 1 unless a
		/// stored value exists.
		/// </summary>
		public TapPacketiser (CubeManager manager)
		{
			m_manager = manager;
			if (manager.AutoClearCacheOnInit)
			{
				DeleteLocalShardsFromPlayerPrefs();
				PlayerPrefsObf.DeleteKey(PURCHASE_OPTION_INSTANCE_ID);
			}
			RestoreTimePeriod();
			RestoreLocalShardsFromPlayerPrefs();
			// purchase option instance ids allocated in order per player
			if (PlayerPrefsObf.HasKey(PURCHASE_OPTION_INSTANCE_ID)) {
				m_purchaseOptionInstanceId = PlayerPrefsObf.GetInt(PURCHASE_OPTION_INSTANCE_ID, 0);
			}
		}
		
		/// <summary>
		/// LOCAL_SHARDS_EARNT holds the plain total via PlayerPrefsExt, and LOCAL_SHARDS_EARNT_OBF
		/// holds a second copy via PlayerPrefsObf under a different key name; LOCAL_SHARDS_EARNT_HI
		/// is only ever deleted in this class.
		/// </summary>
		static readonly string LOCAL_SHARDS_EARNT = "LOCAL_SHARDS_EARNT";
		static readonly string LOCAL_SHARDS_EARNT_HI = "LOCAL_SHARDS_EARNT_HI";
		static readonly string LOCAL_SHARDS_EARNT_OBF = "AVAILABLE_PACKETS";
		
		static readonly string PURCHASE_OPTION_INSTANCE_ID = "PURCHASE_OPTION_INSTANCE_ID";
		
		static readonly string PLAYER_PREFS_TP_TIME_PERIOD = "PLAYER_PREFS_TP_TIME_PERIOD";

		/// <summary>
		/// Persists the period before applying it; Update uses TimePeriod as the minimum seconds
		/// between queue flushes.
		/// </summary>
		public void SetTimePeriod(double t)
		{		
			PlayerPrefsObf.SetDouble(PLAYER_PREFS_TP_TIME_PERIOD, t);			
			TimePeriod = t;
		}
		
		public void RestoreTimePeriod()
		{
			// Falls back to 1.0 second when nothing has been stored.
			TimePeriod = PlayerPrefsObf.GetDouble(PLAYER_PREFS_TP_TIME_PERIOD, 1.0);
		}
		
		
		/// <summary>
		/// 12 bytes is the closing type-5 record: a 2-byte type, a 2-byte length and the 8-byte
		/// long shard total.
		/// </summary>
		public const int c_shardPacketSize = 12;
		/// <summary>
		/// Size of the uncompressed payload scratch array, the same as m_buffer's length.
		/// </summary>
		static int UPLOAD_PACKET_SIZE = 16384;
		
		/// <summary>
		/// Copies the packet because the Construct* methods write into the shared m_buffer, which
		/// the next packet overwrites; the flush sends it only if the cache is synced, otherwise it
		/// waits in order behind queued taps.
		/// </summary>
		private void SendPacketToTapQueue(Packet packet)
		{
			byte[] bigEnough = new byte[packet.Length];
			Buffer.BlockCopy(packet.Buffer, 0, bigEnough, 0, bigEnough.Length);
			m_tapRequests.Enqueue(bigEnough);
			
			// Enqueue packets to local queue and to the update cache
			FlushLocalQueue();
		}

		/// <summary>
		/// The local total always grows by the absolute amount while the packet carries the signed
		/// value, e.g. -50 adds 50 locally and is sent as "ffffffffffffffce".
		/// </summary>
		internal void RecordAutoChiselPurchase(long amount, string consumableId, string purchaseSystem, string receipt)
		{
			long addAmount = amount;
			if (addAmount < 0) {
				addAmount = -addAmount;
			}
			LocalShardDelta(addAmount);
			
			// Built in its own MemoryStream rather than m_buffer, since the receipt string has no
			// fixed length.
			Packet autoChiselPacket = ConstructAutoChiselPacket(amount, consumableId, purchaseSystem, receipt);
			SendPacketToTapQueue(autoChiselPacket);
		}
		
		internal void SpendShards(long shards, int purchasePurchaseOptionId, int purchaseInstanceId)
		{			
			// The total is changed before the packet is built, so the packet's trailing total
			// already includes this spend; the bonus methods below follow the same order.
			LocalShardDelta(-shards);
			
			Packet purchaseOptionPacket = ConstructPurchaseOptionPacket(
				purchasePurchaseOptionId,
				purchaseInstanceId);
			SendPacketToTapQueue(purchaseOptionPacket);
		}
		
		internal void GiveLayerChangeBonus(int finishedLayer, int bonus)
		{
			LocalShardDelta(bonus);
			
			Packet witnessLayerPacket = ConstructWitnessLayerBonusPacket(finishedLayer, bonus);
			SendPacketToTapQueue(witnessLayerPacket);			
		}
		
		internal void GiveClearScreenBonus(int screenArea, int clearedCubelets, int bonus)
		{
			LocalShardDelta(bonus);
			
			Packet clearScreenPacket = ConstructClearScreenBonusPacket(screenArea, clearedCubelets, bonus);
			SendPacketToTapQueue(clearScreenPacket);
		}
		
		protected CubeManager Manager 
		{
			get { return m_manager; }
		}
		
		/// <summary>
		/// Changes the in-memory total at once but only flags the write; Update performs it later.
		/// </summary>
		private void LocalShardDelta(long shardsDelta)
		{
			m_localShardsEarnt += shardsDelta;
			
			doStoreLocalShards = true;
			StoreLocalShardsToPlayerPrefs();
		}
		
		/// <summary>
		/// Replaces the total outright; the write is deferred like every other change.
		/// </summary>
		internal void ResetLocalShardsEarnt(long newLocalShardsEarnt)
		{
			m_localShardsEarnt = newLocalShardsEarnt;
			StoreLocalShardsToPlayerPrefs();
		}
		
		internal long LocalShardsEarnt
		{
			get 
			{ 
				return m_localShardsEarnt;
			}
		}

		/// <summary>
		/// Only sets the flag, so several changes between Update calls cost one write.
		/// </summary>
		internal void StoreLocalShardsToPlayerPrefs()
		{
			doStoreLocalShards = true;
		}
		
		/// <summary>
		/// Compares the plain total with the PlayerPrefsObf copy; when the copy key is absent the
		/// sentinel default skips the check. Example: plain 500 and copy 450 set the flag with a
		/// differential of 50.
		/// </summary>
		internal void RestoreLocalShardsFromPlayerPrefs()
		{
			m_playerIsCheating = false;
			m_playerCheatDifferential = 0;
			
			// no obfuscation
			m_localShardsEarnt = PlayerPrefsExt.GetLong(LOCAL_SHARDS_EARNT);
			long losho = PlayerPrefsObf.GetLong(LOCAL_SHARDS_EARNT_OBF, -314159L);
			if (losho != -314159L) {
				if (m_localShardsEarnt > losho) {
					m_playerIsCheating = true;
					m_playerCheatDifferential = m_localShardsEarnt - losho;
				}
			}
		}
		
		/// <summary>
		/// The two plain keys go through PlayerPrefs directly and the copy through PlayerPrefsObf.
		/// </summary>
		internal void DeleteLocalShardsFromPlayerPrefs()
		{
			// no obfuscation
			PlayerPrefs.DeleteKey(LOCAL_SHARDS_EARNT);
			PlayerPrefs.DeleteKey(LOCAL_SHARDS_EARNT_HI);
			PlayerPrefsObf.DeleteKey(LOCAL_SHARDS_EARNT_OBF);
		}
		
		/// <summary>
		/// Subtracting the differential keeps the stored gap, e.g. a total of 500 with differential
		/// 50 stores 450 again, so the next restore raises the flag once more.
		/// </summary>
		void InternalDoStoreLocalShards()
		{
			// obfuscation
			PlayerPrefsObf.SetLong(LOCAL_SHARDS_EARNT_OBF, m_localShardsEarnt - m_playerCheatDifferential);
			PlayerPrefsExt.SetLong(LOCAL_SHARDS_EARNT, m_localShardsEarnt);
		}
		
		// This allows the options screen to change the local player state *without* allowing a player
		// to spend all their shards more than once.
		public void NewRegistrationOverride(long shardsEarnt, int currentPurchaseOptionIndex)
		{			
			// The total is only raised, never lowered: 300 against a local 500 keeps 500.
			if (m_localShardsEarnt < shardsEarnt) {
				m_localShardsEarnt = shardsEarnt;
			}
			// add 1 because the first register purchase option acquired is 1
			// (this means each new user can claim a predefined quantity of purchase options)
			m_purchaseOptionInstanceId = currentPurchaseOptionIndex + 1;
			StoreLocalShardsToPlayerPrefs();
			
			PlayerPrefsObf.SetInt(PURCHASE_OPTION_INSTANCE_ID, m_purchaseOptionInstanceId);
		}

		/// <summary>
		/// Returns the current id, then increments and persists it, so ids keep counting across
		/// restarts; a fresh player gets 1 first.
		/// </summary>
		public int GetNextPurchaseOptionInstanceId()
		{
			int retval = m_purchaseOptionInstanceId;
			m_purchaseOptionInstanceId++;
			PlayerPrefsObf.SetInt(PURCHASE_OPTION_INSTANCE_ID, m_purchaseOptionInstanceId);
			return retval;
		}
		
		/// <summary>
		/// Counts the hit locally and queues a Tap without flushing; Update sends it once
		/// TimePeriod has elapsed. Coordinates are truncated to int here and to short when written.
		/// </summary>
		public void UploadHit(FaceHit hit, int multiplier, int toolInstanceId)
		{
			LocalShardDelta(multiplier);

			int d = Manager.Cube.Dimen;

			m_tapRequests.Enqueue(new Tap(
				d, 
				hit.Face.FaceIndex, 
				(int) hit.Point.X, 
				(int) hit.Point.Y,
				multiplier,
				toolInstanceId,
				m_localShardsEarnt));			
		}
				
		/// <summary>
		/// Writes the 4-character tag then hex text fields into m_buffer, 44 bytes in all
		/// (4+8+8+8+16); the caller must copy before reuse.
		/// </summary>
		private Packet ConstructClearScreenBonusPacket(int screenArea, int clearedCubelets, int bonus)
		{
			using (MemoryStream stream = new MemoryStream(m_buffer, true))
			using (BinaryWriter outStream = new BinaryWriter(stream))
			{
				outStream.Write("CSB1".ToCharArray());
				
				outStream.Write(screenArea.ToString("x8").ToCharArray());
				outStream.Write(clearedCubelets.ToString("x8").ToCharArray());
				outStream.Write(bonus.ToString("x8").ToCharArray());
				outStream.Write(System.Convert.ToInt64(m_localShardsEarnt).ToString("x16").ToCharArray());
				
				outStream.Flush();
				return new Packet(m_buffer, (int)stream.Position);
			}
		}
		
		/// <summary>
		/// The length field is recString's character count in 8 hex digits; GetBuffer may return a
		/// larger array than was written, so the Packet length bounds it.
		/// </summary>
		private Packet ConstructAutoChiselPacket(long amount, string consumableId, string purchaseSystem, string receipt)
		{
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter outStream = new BinaryWriter(stream))
			{
				outStream.Write("AC02".ToCharArray());
				outStream.Write(System.Convert.ToInt64(amount).ToString("x16").ToCharArray());
				string recString = consumableId + " " + purchaseSystem + " " + receipt;
				int len = recString.Length;
				outStream.Write(len.ToString("x8").ToCharArray());
				outStream.Write(recString.ToCharArray());
				outStream.Flush();
				return new Packet(stream.GetBuffer(), (int)stream.Position);
			}
		}
		
		/// <summary>
		/// 36 bytes: tag, two 8-digit ids and the 16-digit total.
		/// </summary>
		private Packet ConstructPurchaseOptionPacket(int purchaseOptionId, int purchaseInstanceId)
		{
			using (MemoryStream stream = new MemoryStream(m_buffer, true))
			using (BinaryWriter outStream = new BinaryWriter(stream))
			{
				outStream.Write("BPO1".ToCharArray());
				outStream.Write(purchaseOptionId.ToString("x8").ToCharArray());
				outStream.Write(purchaseInstanceId.ToString("x8").ToCharArray());				
				outStream.Write(System.Convert.ToInt64(m_localShardsEarnt).ToString("x16").ToCharArray());
				outStream.Flush();
				return new Packet(m_buffer, (int)stream.Position);
			}
		}
		
		/// <summary>
		/// Same 36-byte layout as the purchase packet, with layer and bonus in place of the ids.
		/// </summary>
		private Packet ConstructWitnessLayerBonusPacket(int layer, int bonus)
		{
			using (MemoryStream stream = new MemoryStream(m_buffer, true))
			using (BinaryWriter outStream = new BinaryWriter(stream))
			{
				outStream.Write("WLB1".ToCharArray());				
				outStream.Write(layer.ToString("x8").ToCharArray());
				outStream.Write(bonus.ToString("x8").ToCharArray());
				outStream.Write(System.Convert.ToInt64(m_localShardsEarnt).ToString("x16").ToCharArray());
				outStream.Flush();
				return new Packet(m_buffer, (int)stream.Position);
			}
		}
		
		/// <summary>
		/// Returns null while the cache is unsynced or the queue is empty, so every entry stays
		/// queued until sync. A byte[] at the head is returned as is, while a Tap at the head
		/// starts a REV8 packet.
		/// </summary>
		private Packet? ConstructTapPacket()
		{			
			if (!Manager.UpdateCache.IsSynced) {
				return null;
			}
		   
			if (m_tapRequests.Count == 0) {
				return null;
			}
			
			if (! (m_tapRequests.Peek() is Tap)) {
				byte[] fileData = (m_tapRequests.Dequeue() as byte[]);
				return new Packet(fileData, fileData.Length);
			}
			else {
				int packetSize = 0;
				using (BinaryWriter outPacket = new BinaryWriter(new MemoryStream(m_buffer, true)))
				{
					// The 4-byte tag stays uncompressed and the compressed payload is appended
					// after it.
					outPacket.Write("REV8".ToCharArray());
					packetSize += 4;
					
				int uncompressedMaximum = UPLOAD_PACKET_SIZE;
				byte[] uncompressedPayload = new byte[uncompressedMaximum];
				long lastPosition = 0;
				long prevPosition = 0;
					
				// set initial state for SD packet compression
				int dimen = 0;
				int face = 0;
				int shardMultiplier = 1;
				int toolInstanceId = 0;
					
					long shards = 0;
					
				using (BinaryWriter outPayload = new BinaryWriter(new MemoryStream(uncompressedPayload, true)))
				{
					// 27 equals the four state records at their largest (6+5+8+8), leaving room
					// for them before another run starts.
					while (lastPosition < m_buffer.Length - 27 
						&& m_tapRequests.Count > 0
						&& m_tapRequests.Peek() is Tap)
					{
						prevPosition = outPayload.BaseStream.Position;
						
						Tap peek = m_tapRequests.Peek() as Tap;
						if (dimen != peek.d) {
							dimen = peek.d;
							outPayload.Write((short)1);
							outPayload.Write((short)6); // packet length
							outPayload.Write((short)dimen);
						}
						if (face != peek.f) {
							face = peek.f;
							outPayload.Write((short)2);
							outPayload.Write((short)5); // packet length
							outPayload.Write((byte)face);
						}
						if (shardMultiplier != peek.s) {							
							shardMultiplier = peek.s;
							outPayload.Write((short)3);
							outPayload.Write((short)8); // packet length
							// send a score multiplier of 0 instead if the player is cheating, so
							// that their shard score doesn't increase as they touch cubelets
							outPayload.Write(m_playerIsCheating ? 0 : shardMultiplier);
						}
						if (toolInstanceId != peek.i) {
							toolInstanceId = peek.i;
							outPayload.Write((short)6);
							outPayload.Write((short)8); // packet length
							outPayload.Write(toolInstanceId);
						}

						lastPosition = outPayload.BaseStream.Position;
						// If the state records leave no room for the closing shard record, the
						// writer rewinds to drop them and stops; those taps stay queued for the
						// next packet.
						if (lastPosition + c_shardPacketSize >= m_buffer.Length) {
							outPayload.Seek((int)prevPosition, SeekOrigin.Begin);
							lastPosition = outPayload.BaseStream.Position;
							break;
						}
					
						Queue<Tap> packets = new Queue<Tap>();
						
						// Each tap costs 4 bytes after a 5-byte header, and the count is written
						// as a byte, hence the cap of 255; e.g. lastPosition 100 gives
						// (16384-100-12-5)/4 = 4066, then 255.
						int tapMax = (int)(m_buffer.Length - lastPosition - c_shardPacketSize - 5) / 4;  // header of 2+2+1
						tapMax = Math.Min(tapMax, 255);
						// Gathers consecutive taps sharing the current state. peek becomes null
						// only when the first two conditions already fail, so short-circuit
						// evaluation keeps it from being dereferenced.
						while (m_tapRequests.Count > 0 						
							&& m_tapRequests.Peek() is Tap
							&& packets.Count < tapMax 
							&& peek.d == dimen 
							&& peek.f == face
							&& peek.s == shardMultiplier
							&& peek.i == toolInstanceId)
						{
							packets.Enqueue(m_tapRequests.Dequeue() as Tap);
							if (m_tapRequests.Count > 0 && m_tapRequests.Peek() is Tap)
								peek = m_tapRequests.Peek() as Tap;
							else
								peek = null;
							lastPosition = outPayload.BaseStream.Position;
						}
						
						// Type-4 record of length 5+4n, e.g. 3 taps give 17 bytes; shards ends as
						// the last tap's running total.
						if (packets.Count > 0) {
							outPayload.Write((short) 4); // packet type
							outPayload.Write((short)(5 + 4 * packets.Count)); // packet length							
							outPayload.Write((byte) packets.Count);
							foreach (Tap packet in packets) {
								outPayload.Write((short) packet.x);
								outPayload.Write((short) packet.y);
								shards = packet.shards;
							}
						}
						
						lastPosition = outPayload.BaseStream.Position;
					}
					
					// finish with the player's current shard total
					outPayload.Write((short) 5); // packet type
					outPayload.Write((short)c_shardPacketSize); // packet length						
					outPayload.Write(shards);
					
					lastPosition = outPayload.BaseStream.Position;
				}
				
				{
					// Only the bytes written are compressed, and the final packet size is the
					// 4-byte tag plus the compressed length.
					byte[] compressedPayload = NetworkAccess.Compress(uncompressedPayload, 0, (int)lastPosition);
					outPacket.Write(compressedPayload, 0, compressedPayload.Length);
				
					packetSize = (int)outPacket.BaseStream.Position;
				}
				}
				return new Packet(m_buffer, packetSize);
			}
		}
		
		/// <summary>
		/// Keeps building packets until ConstructTapPacket returns null; UpdateCache.EnqueuePacket
		/// copies each one before m_buffer is reused. Returns true only when the queue is empty.
		/// </summary>
		private bool FlushLocalQueue()
		{
			bool done = true;
			while (done) {
				Packet? tapPacket = ConstructTapPacket();
				done = tapPacket.HasValue;
				if (done) 
				{
					Manager.UpdateCache.EnqueuePacket(tapPacket.Value.Buffer, tapPacket.Value.Length);
				}
			}
			return (m_tapRequests.Count == 0);
		}
		
		/// <summary>
		/// Busy-waits up to 5 seconds for the worker thread to process every posted command;
		/// returns false on timeout or when entries stayed queued.
		/// </summary>
		public bool SyncFlushToDisk()
		{
			// Call FlushLocalQueue to build compressed data and send them to the UpdateCache thread
			bool localBuffersEmpty = FlushLocalQueue();
			// Wait for the UpdateCache writer to manifest all the data to disk - try for 5 seconds
			DateTime waitUntil = DateTime.Now.Add(TimeSpan.FromSeconds(5));
			while (waitUntil.Subtract(DateTime.Now).TotalSeconds > 0) 
			{			
				if (Manager.UpdateCache.CommandQueueFlushed)
					return localBuffersEmpty;
			}
			return false;
		}

		/// <summary>
		/// m_lastCheck advances only when the queue fully drains, so an unsynced queue is retried
		/// on every call; the deferred shard write happens afterwards.
		/// </summary>
		public void Update()
		{
			// Flush the local queue to the UpdateCache
			if (DateTime.Now.Subtract(m_lastCheck).TotalSeconds > TimePeriod) {
				FlushLocalQueue();
				if (m_tapRequests.Count == 0)
					m_lastCheck = DateTime.Now;
			}
			if (doStoreLocalShards) {
				InternalDoStoreLocalShards();
				doStoreLocalShards = false;
			}
		}  
		
		private CubeManager m_manager;
		/// <summary>
		/// MinValue makes the first Update flush at once.
		/// </summary>
		private DateTime m_lastCheck = DateTime.MinValue;
		/// <summary>
		/// Shared scratch array that the Construct* methods and ConstructTapPacket write packets
		/// into.
		/// </summary>
		private byte[] m_buffer = new byte[16384];
		
		public double TimePeriod = 1;

		private long m_localShardsEarnt;
		
		/// <summary>
		/// Set only by RestoreLocalShardsFromPlayerPrefs, and read when writing the type-3
		/// multiplier record.
		/// </summary>
		private bool m_playerIsCheating;
		private long m_playerCheatDifferential;
		
		private bool doStoreLocalShards = false;
		
		private int m_purchaseOptionInstanceId = 1;
	}

	/// <summary>
	/// Update drives polling with at most one request in flight at a time.
	/// </summary>
	public class TwitterFeed
	{
		// Temp class in to experiment with Twitter stuff
		public TwitterFeed(string searchString)
		{
			// The search string is escaped before being used as the query parameter.
			m_feedParameters = "?q=" + WWW.EscapeURL(searchString);
		}
		
		private WWW m_operation;
		private string m_feedParameters;
		
		private DateTime m_lastOperation = DateTime.MinValue;
		
		private static readonly double POLL_PERIOD = 60;
		
		private List<string> m_messages = new List<string>();
		
		/// <summary>
		/// Returns null rather than an empty list; otherwise it hands over the whole list and
		/// starts a new one, so each message is returned once.
		/// </summary>
		public List<string> GetPendingMessages()
		{
			if (m_messages.Count == 0)
				return null;
			List<string> retval = m_messages;
			m_messages = new List<string>();
			return retval;
		}

		public void Update()
		{
			if (m_operation == null)
			{
				// The first call starts a request at once because m_lastOperation is MinValue;
				// after that, requests start at least POLL_PERIOD seconds apart.
				if (DateTime.Now.Subtract(m_lastOperation).TotalSeconds > POLL_PERIOD) 
				{
					m_lastOperation = DateTime.Now;
					m_operation = new WWW("http://search.twitter.com/search.json" + m_feedParameters);
				}
			} 
			else 
			{
				if (m_operation.isDone) 
				{
					// A missing key or an unexpected shape throws and is swallowed, leaving
					// m_feedParameters unchanged, so the same query repeats; messages added before
					// the throw are kept.
					if (string.IsNullOrEmpty(m_operation.error))
					{
						try
						{
							String response = m_operation.text;
							Hashtable responseItems = MiniJSON.jsonDecode(response) as Hashtable;
							
							String refresh = responseItems["refresh_url"].ToString();
							
							ArrayList results = responseItems["results"] as ArrayList;
							foreach (var r in results) 
							{
								Hashtable result = r as Hashtable;
								
								String message = result["text"].ToString();
								String name = result["from_user"].ToString();
								String displayName = result["from_user_name"].ToString();
								
								String decoratedMessage = 
									displayName + 
									"\n@" + name + 
									"\n" + ParameterDownloaderBase.DecodeHtmlCharsHelper(message);
								
								// Inserting at the front reverses the response order within each
								// batch.
								m_messages.Insert(0, decoratedMessage);
							}
							
							// The next request uses the refresh_url value from this response as
							// its query string.
							m_feedParameters = refresh;
						}
						catch (System.Exception)
						{
						}
					}

					// The request is disposed whether it succeeded or not, which allows a new
					// poll.
					m_operation.Dispose();
					m_operation = null;
				}
			}
		}
	}	
	
	public class UpdateCache
	{
		private CubeManager m_manager;
		private Thread m_thread;
		private string m_path;
		
		// Support for Mailbox messages
		private Mailbox<ICommand> m_commands = new Mailbox<ICommand>();
		/// <summary>
		/// Each command runs on the worker thread against the engine that only that thread owns.
		/// </summary>
		private interface ICommand
		{
			void Process(UpdateCacheEngine engine);
		}

		/// <summary>
		/// Carries a private copy of the packet plus an item-usage snapshot taken on the caller's
		/// thread when it was posted.
		/// </summary>
		private class EnqueuePacketCommand : ICommand
		{
			public byte[] Data;
			public byte[] ToolUsageData;

			public EnqueuePacketCommand(byte[] data, byte[] toolUsageData)
			{
				Data = data;
				ToolUsageData = toolUsageData;
			}
			
			public void Process(UpdateCacheEngine engine)
			{
				engine.EnqueuePacket(Data, ToolUsageData);
			}
		}

		private class DequeuePacketCommand : ICommand
		{
			public byte[] Data;
			public byte[] ToolUsageData;

			public DequeuePacketCommand(byte[] data, byte[] toolUsageData)
			{
				Data = data;
				ToolUsageData = toolUsageData;
			}

			public void Process(UpdateCacheEngine engine)
			{
				engine.DequeuePacket(Data, ToolUsageData);
			}						
		}

		/// <summary>
		/// LoadUserInstance is echoed back through OnLoadUser so IsSynced can tell whether the
		/// latest request has been answered.
		/// </summary>
		private class LoadUserCommand : ICommand
		{
			public string UserId;
			public int DefaultSequenceNumber;
			public int LoadUserInstance;

			public LoadUserCommand(string userId, int sequenceNumber, int loadUserInstance)
			{
				UserId = userId;
				DefaultSequenceNumber = sequenceNumber;
				LoadUserInstance = loadUserInstance;
			}
			
			public void Process(UpdateCacheEngine engine)
			{
				engine.LoadUser(UserId, DefaultSequenceNumber, LoadUserInstance);
			}
		}
		
		public class SaveCommand : ICommand
		{
			public byte[] ToolUsageData;
			
			public SaveCommand(byte[] toolUsageData)
			{
				ToolUsageData = toolUsageData;
			}
			
			public void Process(UpdateCacheEngine engine)
			{
				engine.SaveQueueDescriptor(ToolUsageData);
			}		
		}
		
		/// <summary>
		/// Commands posted versus commands processed; equal counts mean the mailbox has drained.
		/// </summary>
		int m_commandsIn;
		int m_commandsOut;

		int m_requestedLoadUserInstance;
		int m_respondedLoadUserInstance;
		
		/// <summary>
		/// Set by the worker thread, applied and cleared by Update; while it is non-null, IsSynced
		/// stays false.
		/// </summary>
		byte[] m_recoveredItemData;
		
		/// <summary>
		/// The worker thread starts at once, storing data under Application.persistentDataPath.
		/// </summary>
		public UpdateCache(CubeManager manager)
		{
			m_manager = manager;
			m_path = Path.Combine(Application.persistentDataPath, "TapUpdateCache");
			m_thread = new Thread(new ThreadStart(ThreadProc));
			m_thread.Start();
		}
		
		private CubeManager Manager
		{
			get { return m_manager; }
		}
		
		/// <summary>
		/// Example: after SetActiveUser raises the requested instance to 3, this stays false until
		/// OnLoadUser reports 3 and Update has applied any recovered items.
		/// </summary>
		public bool IsSynced
		{
			get 
			{
				lock (this) {
					return Manager.Facebook.Registered()
						&& m_requestedLoadUserInstance == m_respondedLoadUserInstance
						&& m_recoveredItemData == null
						&& Manager.Player.IsSynced;
				}
			}
		}
		
		public bool CommandQueueFlushed
		{
			get 
			{
				lock (this) 
				{
					return m_commandsIn == m_commandsOut;
				}
			}
		}
		
		/// <summary>
		/// The engine is created and used only on this thread, and its handlers publish results
		/// into fields under lock(this). Each command's failure is logged and still counted, so
		/// CommandQueueFlushed can become true; MailboxDecomissionedException ends the thread.
		/// </summary>
		private void ThreadProc()
		{
			try
			{
				UpdateCacheEngine engine = new UpdateCacheEngine(m_path, m_manager.AutoClearCacheOnInit);
				engine.OnLoadUser += delegate(int loadUserInstance, byte[] usageData)
					{
						lock (this) {
							m_respondedLoadUserInstance = loadUserInstance;
							m_recoveredItemData = usageData;
						}
					};
				
				engine.OnNewDequeueItem += delegate(SequencedPacket? packet)
					{
						lock (this) {
							m_nextDequeuedPacket = packet; 
						}
					};			

				// These handlers call Manager.Facebook from the worker thread.
				engine.OnDeobfuscate += (UpdateCacheEngine.DeobfuscateDelegate) 
					((string salt, byte[] ciphertext, out byte[] digest) => 
						Manager.Facebook.DeobfuscateByUser(salt, ciphertext, out digest));
					
				engine.OnObfuscate += (UpdateCacheEngine.ObfuscateDelegate) 
					((string salt, byte[] plaintext, out byte[] digest) => 
						Manager.Facebook.ObfuscateByUser(salt, plaintext, out digest));
						
				while (true)
				{
					ICommand command = m_commands.Dequeue();
					try
					{
						command.Process(engine);
					}
					catch (MailboxDecomissionedException)
					{
						throw;
					}
					catch (Exception e) // NOSONAR
					{
						// Log the failed command and keep serving the queue
						Debug.LogException(e);
					}
					// Counted after the command has run, whether it threw or not.
					lock (this) 
					{
						m_commandsOut++;
					}
				}
			}
			catch (MailboxDecomissionedException) // NOSONAR
			{
				// Silently exit the thread if the mailbox is decomissioned
			}
			catch (Exception) // NOSONAR
			{	
				// Silently exit the thread
			}
		}
		
		/// <summary>
		/// Copies the data because callers pass the shared m_buffer; the usage snapshot is taken
		/// now, not when the command runs.
		/// </summary>
		public void EnqueuePacket(byte[] data, int length)
		{
			byte[] copy = new byte[length];
			Buffer.BlockCopy(data, 0, copy, 0, length);
			
			m_commandsIn++;			
			m_commands.Enqueue(new EnqueuePacketCommand(copy, SafeGetItemUsage));
		}
		
		private SequencedPacket? m_nextDequeuedPacket;
		
		/// <summary>
		/// Holds the engine's next item until DequeuePacket acknowledges it.
		/// </summary>
		public SequencedPacket? PeekDequeuePacket()
		{
			lock (this)
			{
				return m_nextDequeuedPacket;
			}
		}
		
		/// <summary>
		/// Acknowledges only when the array is the same reference as the peeked Data; any other
		/// array is ignored. Clearing the peek stops a second acknowledgement until the engine
		/// reports a new item.
		/// </summary>
		public void DequeuePacket(byte[] packet)
		{
			if (packet == null)
				throw new ArgumentNullException("packet");
			
			lock (this) {
				if (m_nextDequeuedPacket.HasValue)
				{
					if (object.ReferenceEquals(m_nextDequeuedPacket.Value.Data, packet)) 
					{
						m_nextDequeuedPacket = null;
						
						m_commandsIn++;
						m_commands.Enqueue(new DequeuePacketCommand(packet, SafeGetItemUsage));
					}					
				}
			}
		}
		
		public void Save()
		{
			m_commandsIn++;
			m_commands.Enqueue(new SaveCommand(SafeGetItemUsage));
		}
		
		/// <summary>
		/// Returns null while unsynced; the nested lock in IsSynced is re-entered on the same
		/// thread.
		/// </summary>
		private byte[] SafeGetItemUsage
		{
			get
			{
				lock (this) {
					if (IsSynced) {
						return Manager.Player.GetItemUsageState();
					}
					else {
						return null;
					}
				}
			} 
		}
				
		/// <summary>
		/// Clears the pending peek and raises the requested instance, so IsSynced stays false until
		/// the matching load response arrives.
		/// </summary>
		public void SetActiveUser(string userId, int sequenceNumber)
		{
			lock (this) {
				m_nextDequeuedPacket = null;
			
				m_requestedLoadUserInstance++;

				m_commandsIn++;
				m_commands.Enqueue(new LoadUserCommand(userId, sequenceNumber, m_requestedLoadUserInstance));
			}
		}
		
		/// <summary>
		/// Applies recovered item data on the caller's thread and then clears it, which lets
		/// IsSynced become true.
		/// </summary>
		public void Update()
		{
			lock (this)
			{
				if (m_recoveredItemData != null)
				{
					Manager.Player.LoadItems(m_recoveredItemData);
					m_recoveredItemData = null;
				}
			}
		}
	}
}
