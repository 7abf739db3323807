using System;
using System.IO;
using System.Text;

namespace CubeData
{
	public class UpdateCacheEngine
	{
		/// <summary>
		/// Called when a new user is requested to load by LoadUser. Indicates the user, and the data which
		/// is pending an upload to the server. The received data is the last saved data from before.
		/// </summary>
		public event LoadUserDelegate OnLoadUser;
		
		/// <summary>
		/// Called when a new item is available for dispatch. Indicates the item. As the
		/// queue is ordered, this is the next item from the cache to dispatch. If there
		/// are no further items in the queue (or the user is not loaded), provides an
		/// invalid response.
		/// </summary>
		public event NewDequeueItemDelegate OnNewDequeueItem;
		
		/// <summary>
		/// Called when something has requested an already-obfuscated item to be deobfuscated. 
		/// Provides the salt, the ciphertext, and expects a valid result in return.
		///  Returns the deobfuscated message, and a hash for it.
		/// </summary>
		public event DeobfuscateDelegate OnDeobfuscate;
		
		/// <summary>
		/// Called when something has requested a message to be obfuscated. 
		/// Provides the salt, the plaintext, and expects a valid result in return.
		/// Returns the obfuscated message, and a hash for it.
		/// </summary>
		public event ObfuscateDelegate OnObfuscate;
		
		/// <summary>
		/// Holds the serialised QueueDescriptor. Its salt depends only on the user id, so it must
		/// be read back under the same id.
		/// </summary>
		private static readonly string HEAD_FILE_NAME = "head.dat";
		
		private readonly string m_path;
		private string m_userId = String.Empty;
		private string m_userPath = String.Empty;
		/// <summary>
		/// Echoed unchanged to OnLoadUser so the caller can match the callback to its LoadUser
		/// request.
		/// </summary>
		private int m_loadUserInstance;
		
		private QueueDescriptor m_queueDescriptor = new QueueDescriptor();
		
		private byte[] m_currentDequeueData = null;
		/// <summary>
		/// Salt read from the front file's plaintext. It is the key for the file behind it and
		/// becomes CurrentDequeueSalt once the front item is confirmed.
		/// </summary>
		private byte[] m_nextDequeueSalt = new byte[12];
		
		public UpdateCacheEngine(string path, bool clear)
		{
			m_path = path;
			
			// With clear set, every user's cache under this root is deleted, not just one user's.
			if (clear && Directory.Exists(m_path))
			{
				Directory.Delete(m_path, true);
			}
			
			if (!Directory.Exists(m_path))
			{
				Directory.CreateDirectory(m_path);
			}
		}
		
		/// <summary>
		/// Confirms the front item. The file is deleted before DequeueItem because its name comes
		/// from CurrentDequeueFileName, which DequeueItem advances.
		/// </summary>
		private void ProcessDequeuedPacket(byte[] data)
		{
			if (m_queueDescriptor.QueueSize <= 0)
			{
				// No point, just exit
				return;
			}

			if (m_currentDequeueData == null)
			{
				// Nothing to compare to
				return;
			}
			
			// This is a reference check, not a content check. An equal copy of the bytes does not
			// confirm delivery; only the array handed out by LoadInNextDequeueItem does.
			if (!object.ReferenceEquals(m_currentDequeueData, data))
			{
				// Not same object
				return;
			}
			
			// The user has successfully updated with the packet we provided! Now remove
			// the item from the queue, and delete the file from the cache.
			File.Delete(GetCurrentDequeueFileName());
			
			// Dequeue the item in the packet, which will also update the salts
			m_queueDescriptor.DequeueItem(m_nextDequeueSalt);
			
			// Wipe
			for (int i = 0; i < m_nextDequeueSalt.Length; i++)
			{
				m_nextDequeueSalt[i] = 0;
			}
			
			// Nothing is loaded after the last item. The next EnqueuePacket loads and announces
			// the new front itself.
			if (m_queueDescriptor.QueueSize > 0)
			{
				LoadInNextDequeueItem();
			}
		}
		
		/// <summary>
		/// The head is saved even when the packet did not match, so toolUsageData is persisted on
		/// every call.
		/// </summary>
		public void DequeuePacket(byte[] data, byte[] toolUsageData)
		{
			ProcessDequeuedPacket(data);
			
			SaveQueueDescriptor(toolUsageData);
		}
		
		public void LoadUser(string userId, int defaultSequenceNumber, int loadUserInstance)
		{
			m_userId = userId;
			m_userPath = Path.Combine(m_path, userId);
			m_loadUserInstance = loadUserInstance;
			
			if (!Directory.Exists(m_userPath))
			{
				Directory.CreateDirectory(m_userPath);
			}
			
			try
			{
				string headFileName = Path.Combine(m_userPath, HEAD_FILE_NAME);
				if (!File.Exists(headFileName))
				{
					m_queueDescriptor.Initialise(defaultSequenceNumber);
					SaveQueueDescriptor();
				}
				else
				{
					byte[] queueDescriptorRaw = File.ReadAllBytes(headFileName);
					byte[] queueDescriptorDigest;
					byte[] queueDescriptor = DeobfuscateHeader(queueDescriptorRaw, out queueDescriptorDigest);
					m_queueDescriptor.Deserialise(queueDescriptor);
				}
			}
			catch (Exception)
			{
				// Leftover cache files stay on disk. With QueueSize 0 they are never read, and
				// later enqueues overwrite them from cache.0 onward.
				m_queueDescriptor.Initialise(defaultSequenceNumber);
				SaveQueueDescriptor();
			}
			
			// Tell them we've loaded, as well as the current usage data
			OnLoadUser(m_loadUserInstance, m_queueDescriptor.ItemUsage);
			
			// Load the first item in the queue (if any)
			LoadInNextDequeueItem();
		}
		
		private string GetCurrentDequeueFileName()
		{
			return Path.Combine(m_userPath, "cache." + m_queueDescriptor.CurrentDequeueFileName);
		}
		
		private string GetNextEnqueueFileName()
		{
			// Files are numbered consecutively from the front. With front 3 and size 2 the queue
			// holds cache.3 and cache.4, and the next enqueue writes cache.5.
			return Path.Combine(m_userPath, "cache." + (m_queueDescriptor.CurrentDequeueFileName + m_queueDescriptor.QueueSize));
		}
		
		private void DiscardAllCachedTaps()
		{
			string[] toDelete = Directory.GetFiles(m_userPath, "cache.*");
			foreach (string td in toDelete)
			{
				File.Delete(td);
			}
			
			// Passing the current number still advances it, since Initialise adds one (7 becomes
			// 8). Item usage is cleared too.
			m_queueDescriptor.Initialise(m_queueDescriptor.SequenceNumber);
			
			// Clear data
			for (int i = 0; i < m_nextDequeueSalt.Length; i++)
			{
				m_nextDequeueSalt[i] = 0;
			}
            m_currentDequeueData = null;
			
			// Tell them!
			OnNewDequeueItem(null);
		}
		
		private string GetHeaderSalt()
		{
			return m_userId + "Header";
		}
		
		private byte[] ObfuscateHeader(byte[] plaintext, out byte[] digest)
		{
			return OnObfuscate(GetHeaderSalt(), plaintext, out digest);
		}
		
		private byte[] DeobfuscateHeader(byte[] ciphertext, out byte[] digest)
		{
			return OnDeobfuscate(GetHeaderSalt(), ciphertext, out digest);
		}
		
		private string GetTapFileSalt(byte[] tapSalt)
		{
			// The key is the user id, "TapFile" and the salt bytes read as ASCII. The same string
			// must be rebuilt exactly to read the file back.
			return m_userId + "TapFile" + System.Text.Encoding.ASCII.GetString(tapSalt);
		}
		
		private byte[] ObfuscateTapFile(byte[] salt, byte[] plaintext, out byte[] digest)
		{
			return OnObfuscate(GetTapFileSalt(salt), plaintext, out digest);
		}
		
		private byte[] DeobfuscateTapfile(byte[] salt, byte[] ciphertext, out byte[] digest)
		{
			return OnDeobfuscate(GetTapFileSalt(salt), ciphertext, out digest);
		}
		
		/// <summary>
		/// Reads the front file, splits off the 12-byte salt prefix and announces the remaining
		/// bytes with the current sequence number. Any failure, including a plaintext shorter than
		/// the salt, discards the whole cache.
		/// </summary>
		private void LoadInNextDequeueItem()
		{
			if (m_queueDescriptor.QueueSize <= 0)
			{
				return;
			}
			
			try
			{
				string nextDequeueFileName = GetCurrentDequeueFileName();
				byte[] tapfile = File.ReadAllBytes(nextDequeueFileName);
				byte[] tapfileDigest = null; // Currently we ignore this
			
				// Deobfuscate
				byte[] dataWithSalt = DeobfuscateTapfile(m_queueDescriptor.CurrentDequeueSalt, tapfile, out tapfileDigest);
		
				// The first 12 bytes are the salt that unlocks the next file, as written by
				// EnqueuePacket.
				Buffer.BlockCopy(dataWithSalt, 0, m_nextDequeueSalt, 0, m_nextDequeueSalt.Length);
				
				m_currentDequeueData = new byte[dataWithSalt.Length - m_nextDequeueSalt.Length];
                Buffer.BlockCopy(dataWithSalt, m_nextDequeueSalt.Length, m_currentDequeueData, 0, m_currentDequeueData.Length);
				
            	OnNewDequeueItem(new SequencedPacket(m_currentDequeueData, m_queueDescriptor.SequenceNumber));
			}
			catch (Exception)
			{
				// Couldn't deserialise or deobfuscate
				DiscardAllCachedTaps();
			}
		}
		
		public void SaveQueueDescriptor(byte[] toolUsage)
		{
			if (toolUsage != null)
			{
				m_queueDescriptor.ItemUsage = toolUsage;
			}
			SaveQueueDescriptor();
		}
		
		/// <summary>
		/// Write failures are ignored, so the in-memory descriptor is what the rest of this session
		/// uses.
		/// </summary>
		public void SaveQueueDescriptor()
		{
			byte[] headerRaw = m_queueDescriptor.Serialise();
			
			byte[] headerDigest = null; // Currently we ignore this

			byte[] header = ObfuscateHeader(headerRaw, out headerDigest);
			
			try
			{
				File.WriteAllBytes(Path.Combine(m_userPath, HEAD_FILE_NAME), header);
			}
			catch (Exception)
			{
				// Ignore file saving errors - nothing we're going to be able to do
			}
		}
		
		public void EnqueuePacket(byte[] data, byte[] toolUsageData)
		{
			// Generate salt
			byte[] salt = new byte[12];
			SecureRng.Gen96Bit(salt);
			
			byte[] pkt = new byte[data.Length + salt.Length];
			Buffer.BlockCopy(salt, 0, pkt, 0, salt.Length);
			Buffer.BlockCopy(data, 0, pkt, salt.Length, data.Length);
			
			byte[] digest;
			
			// Compute tapfile
			byte[] tapfile = ObfuscateTapFile(m_queueDescriptor.NextEnqueueSalt, pkt, out digest);
			
			// Write to disk
			string nextEnqueueFileName = GetNextEnqueueFileName();
			// The file is written before the descriptor changes, so a failed write leaves the
			// queue as it was.
			File.WriteAllBytes(nextEnqueueFileName, tapfile);
			
			// Update first
			m_queueDescriptor.EnqueueItem(salt);
			
			// Update head
			SaveQueueDescriptor(toolUsageData);

			// Only a transition from empty needs loading; otherwise the front item is already
			// outstanding.
			if (m_queueDescriptor.QueueSize == 1)
			{
			    // Send item via delegate
			    LoadInNextDequeueItem();
			}
		}
		
		/// <summary>
		/// Serialised layout, in order: int32 front file number, 12-byte current salt, int32 size,
		/// 12-byte next salt, int32 sequence number, int32 usage length, usage bytes. That is 40
		/// bytes plus usage, and Deserialise must read in the same order.
		/// </summary>
		private class QueueDescriptor
		{
			private int m_currentDequeueFileName;
			private byte[] m_currentDequeueSalt = new byte[12];

			private int m_queueSize;
			private byte[] m_nextEnqueueSalt = new byte[12];
			
			private int m_sequenceNumber;
			private byte[] m_itemUsage = new byte[0];
			
			public QueueDescriptor()
			{
				Initialise(0);
			}
			
			public int CurrentDequeueFileName { get { return m_currentDequeueFileName; } }
			public byte[] CurrentDequeueSalt { get { return m_currentDequeueSalt; } }

			public int QueueSize { get { return m_queueSize; } }
			public byte[] NextEnqueueSalt { get { return m_nextEnqueueSalt; } }
			
			public int SequenceNumber { get { return m_sequenceNumber; } }
			public byte[] ItemUsage { get { return m_itemUsage; } set { m_itemUsage = value; } }
	

			public void DequeueItem(byte[] nextDequeueSalt)
			{	
				m_currentDequeueFileName++;
				// One sequence number per confirmed item, so the number sent with a packet tracks
				// its position.
				m_sequenceNumber++;

				Buffer.BlockCopy(nextDequeueSalt, 0, m_currentDequeueSalt, 0, nextDequeueSalt.Length);

				m_queueSize--;

				if (m_queueSize == 0)
				{
					// File numbering restarts at cache.0 whenever the queue drains.
					m_currentDequeueFileName = 0;
				}
			}
			
			public void EnqueueItem(byte[] nextEnqueueSalt)
			{
				if (m_queueSize == 0)
				{
					// When the queue is empty, the first file is keyed with the pending enqueue
					// salt, so that salt also becomes the dequeue key.
					Buffer.BlockCopy(m_nextEnqueueSalt, 0, m_currentDequeueSalt, 0, m_nextEnqueueSalt.Length);
				}

				m_queueSize++;
				Buffer.BlockCopy(nextEnqueueSalt, 0, m_nextEnqueueSalt, 0, nextEnqueueSalt.Length);
			}
			
			public byte[] Serialise()
			{
				byte[] result;
				
				using (MemoryStream mem = new MemoryStream())
				{
					using (BinaryWriter writer = new BinaryWriter(mem))
					{
						writer.Write(m_currentDequeueFileName);						
						writer.Write(m_currentDequeueSalt);

						writer.Write(m_queueSize);
						writer.Write(m_nextEnqueueSalt);
						
						writer.Write(m_sequenceNumber);
						writer.Write(m_itemUsage.Length);
						writer.Write(m_itemUsage);
					}

					// Get the contents
					result = mem.ToArray();
				}

				return result;
			}
			
			public void Initialise(int sequenceNumber)
			{
				m_currentDequeueFileName = 0;
				for (int i = 0; i < m_currentDequeueSalt.Length; i++)
				{
					m_currentDequeueSalt[i] = 0;
				}
				m_queueSize = 0;
				m_itemUsage = new byte[0];
				
				// Starts one past the given number, e.g. 7 gives 8.
				m_sequenceNumber = sequenceNumber + 1;
				
				// A new random key for the next first file, so a reset queue does not reuse the
				// previous chain's salt.
				SecureRng.Gen96Bit(m_nextEnqueueSalt);
			}
			
			public void Deserialise(byte[] buffer)
			{
				using (MemoryStream mem = new MemoryStream(buffer))
				{
					using (BinaryReader reader = new BinaryReader(mem))
					{
						m_currentDequeueFileName = reader.ReadInt32();
						reader.Read(m_currentDequeueSalt, 0, m_currentDequeueSalt.Length);
						
						m_queueSize = reader.ReadInt32();
						reader.ReadWholeBuffer(m_nextEnqueueSalt);
						
						m_sequenceNumber = reader.ReadInt32();
						
						int usageDataSize = reader.ReadInt32();
						m_itemUsage = new byte[usageDataSize];
						reader.ReadWholeBuffer(m_itemUsage);
					}
				}
			}
		}
		
		public delegate void LoadUserDelegate(int loadUserInstance, byte[] usageData);
		public delegate void NewDequeueItemDelegate(SequencedPacket? packet);
		
		public delegate byte[] DeobfuscateDelegate(string salt, byte[] ciphertext, out byte[] digest);
		public delegate byte[] ObfuscateDelegate(string salt, byte[] plaintext, out byte[] digest);
	}
}
