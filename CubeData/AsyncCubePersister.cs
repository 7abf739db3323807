/*
 * Mirrors the cube's per-face LOD2 and LOD4 byte arrays to twelve files under "cubedata" on a
 * background thread. At start the thread merges each saved file into the live array by taking the
 * smaller value byte by byte, then sets IsLoaded. After that, each ExecuteSave call releases the
 * semaphore once, and the thread answers each release with one full save: it writes every file
 * under a ".tmp" name, then replaces the originals. Chunks are copied under lock(m_manager), and a
 * Dimen change stops a load or restarts a save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using CubeData.Algorithms;



namespace CubeData
{
    public class AsyncCubePersister
    {
        CubeManager m_manager;
        System.Threading.Thread m_thread;
        string m_persistPath;
        /// <summary>
        /// Chunk buffer of 16384 bytes, used by both loading and saving, which run only on this
        /// class's thread.
        /// </summary>
        byte[] buffer = new byte[256 * 64];
        /// <summary>
        /// Counts pending save requests up to 10000; a Release past that throws
        /// SemaphoreFullException to the caller of ExecuteSave.
        /// </summary>
        Semaphore m_executeSaveSemaphore = new Semaphore(0, 10000);

        public class DimenMismatchException : Exception {
            public DimenMismatchException() : base() {
            }
        }

        [DllImport("__Internal",EntryPoint="_UIStartBackgroundTask")]
        private static extern int _UIStartBackgroundTask();
        
        [DllImport("__Internal",EntryPoint="_UIEndBackgroundTask")]
        private static extern void _UIEndBackgroundTask(int nTask);

        /// <summary>
        /// Calls the native start routine only on the iPhone player and returns its handle;
        /// elsewhere it returns 0 and UIEndBackgroundTask does nothing.
        /// </summary>
        public static int UIStartBackgroundTask() 
        {
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
            {
                return _UIStartBackgroundTask();
            }
            return 0;
        }

        public static void UIEndBackgroundTask(int nTask)
        {
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
            {
                _UIEndBackgroundTask(nTask);
            }
        }
        
        public AsyncCubePersister(CubeManager manager, string persistPath)
        {
            m_persistPath = persistPath;
            m_manager = manager;
            m_thread = new System.Threading.Thread(new ThreadStart(ThreadProc));
            m_thread.Start();
        }

        /// <summary>
        /// LOD 2 selects LOD2's array and any other value, 3 included, selects LOD4's; these are
        /// the live arrays, which this class touches under lock(m_manager).
        /// </summary>
        byte[] GetData(int faceIndex, int lod)
        {
            IntegratedFace face = m_manager.Cube.GetFace(faceIndex);
            switch (lod) {
                case 2:
                    return (byte[])face.LOD2.Data;
                case 3:
                case 4:
                default:
                    return (byte[])face.LOD4.Data;
            }
        }

        bool m_isLoaded = false;
        /// <summary>
        /// Becomes true once every file has been tried at start-up, whether or not any of them
        /// loaded.
        /// </summary>
        internal bool IsLoaded { get { lock (this) return m_isLoaded; } }

        public void ExecuteSave()
        {
            m_executeSaveSemaphore.Release();
        }

        /// <summary>
        /// Bitwise AND, so a bit stays set only if it is set in both source and destination.
        /// </summary>
        void ProcessData_MinBit(byte[] src, int srcIndex, byte[] dst, int dstIndex, int numBytes) {
            for (int loop = 0; loop < numBytes; loop++) dst[loop + dstIndex] &= src[loop + srcIndex];
        }

        /// <summary>
        /// Per-byte minimum: a stored 7 over a live 3 keeps 3, and a stored 2 over a live 3 gives
        /// 2.
        /// </summary>
        void ProcessData_MinByte(byte[] src, int srcIndex, byte[] dst, int dstIndex, int numBytes) {
            for (int loop = 0; loop < numBytes; loop++) dst[loop + dstIndex] = Math.Min(dst[loop + dstIndex],
                src[loop + srcIndex]);
        }

        void ProcessData(byte[] src, int srcIndex, byte[] dst, int dstIndex, int numBytes, int lod) {
            if (lod == 0) ProcessData_MinBit(src, srcIndex, dst, dstIndex, numBytes);
            else ProcessData_MinByte(src, srcIndex, dst, dstIndex, numBytes);
        }

        /// <summary>
        /// Loads the cached data from the disk, combining the result with the current cached data.
        /// This should be called at the very start of the cache's lifecycle: when the app is loaded.
        /// If the data file is missing, bigger than expected or anything else goes wrong, we just ignore it and move on.
        /// </summary>
        /// <param name='faceIndex'>
        /// Face index.
        /// </param>
        /// <param name='lod'>
        /// LOD of the data to load. LOD0 is never loaded from disk.
        /// </param>
        /// <param name='fileName'>
        /// File name, which should contain the face index and LOD type to avoid collisions.
        /// </param>
        void LoadFromDisk(int faceIndex, int lod, string fileName) {
            // Returns quietly on any problem; chunks merged before a later failure stay merged.
            if (lod == 0) return; //LOD0 should never be on disk
            if (!File.Exists(fileName)) return;
            try {
                using (FileStream fs = new FileStream(fileName, FileMode.Open))
                using (BinaryReader reader = new BinaryReader(fs)) {
                    // File layout: Int32 Dimen at save time, Int32 byte length, then that many
                    // data bytes.
                    int requestDimen = reader.ReadInt32();
                    int lenBytes = reader.ReadInt32();
                    byte[] faceCache;
                    faceCache = GetData(faceIndex, lod);
                    // A length different from the live array's means the file does not match this
                    // layout, so it is skipped whole.
                    if (lenBytes != faceCache.Length) return; //wrong size of data at all
                    int numBytes = lenBytes;
                    int bufferLoc = 0;
                    while (numBytes > 0) {
                        int bytesToRead = Math.Min(buffer.Length, numBytes);
                        int actuallyRead = reader.Read(buffer, 0, bytesToRead);
                        if (bytesToRead != actuallyRead) return;
                        //Write operations should be atomic
                        lock (m_manager) {
                            // The Dimen check runs per chunk under the lock that guards the
                            // arrays, so a Dimen change mid-load stops the merge before the next
                            // chunk; a 40000-byte array is read as 16384, 16384 and 7232 bytes.
                            if (requestDimen != m_manager.Dimen) return;
                            ProcessData(buffer, 0, faceCache, bufferLoc, actuallyRead, lod);
                        }
                        bufferLoc += actuallyRead;
                        numBytes -= actuallyRead;
                    }
                }
            }
            catch (Exception) {
            }
        }

        void ThreadProc()
        {
            var rootPath = Path.Combine(m_persistPath, "cubedata");
            if (m_manager.AutoClearCacheOnInit && Directory.Exists(rootPath))
            {
                Directory.Delete(rootPath, true);
            }
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }
            int dimen = m_manager.Dimen;
            int[] lods = { 2, 4 };
            for (int faceIndex = 0; faceIndex < 6; faceIndex++) {
                foreach (var lod in lods) {
                    string fileName = Path.Combine(rootPath, "f" + faceIndex + ".lod" + lod);
                    // Two files per face for six faces: f0.lod2 and f0.lod4 through f5.lod4.
                    LoadFromDisk(faceIndex, lod, fileName);
                }
            }
            //Caches have loaded from disk; any subsequent call to Update() will succeed
            lock (this) m_isLoaded = true;

            try
            {
                while (true)
                {
                    int UIBackgroundtask = 0;
                    bool backgroundTaskOpen = false;
                    try
                    {
                        // Blocks until ExecuteSave has released the semaphore; five calls made
                        // while a save runs lead to five saves in a row.
                        m_executeSaveSemaphore.WaitOne();

                        UIBackgroundtask = UIStartBackgroundTask();
                        backgroundTaskOpen = true;

                        // Flush memory mapped files
                        MMapData.SyncAll();

                        // Dimen is read again for each save and written into each file header, so
                        // a later load can reject files saved under another Dimen.
                        dimen = m_manager.Dimen;
                        //Save all LOD's
                        for (int faceIndex = 0; faceIndex < 6; faceIndex++)
                        {
                            foreach (var lod in lods) //lod for lod in [2, 4]
                            {
                                byte[] data = GetData(faceIndex, lod);
                                string fileName = Path.Combine(rootPath, "f" + faceIndex + ".lod" + lod);
                                string tempFileName = fileName + ".tmp";
                                using (FileStream stream = new FileStream(tempFileName, FileMode.Create))
                                using (BinaryWriter writer = new BinaryWriter(stream))
                                {
                                    writer.Write(dimen);
                                    writer.Write(data.Length);
                                    int numBytes = data.Length;
                                    int dataLoc = 0;
                                    while (numBytes > 0) {
                                        int amount = Math.Min(buffer.Length, numBytes);
                                        lock (m_manager) {
                                            // A Dimen change while copying abandons the whole save
                                            // and leaves the original files untouched; the partial
                                            // .tmp file is overwritten by FileMode.Create next
                                            // time.
                                            if (dimen != m_manager.Dimen) throw new DimenMismatchException();
                                            Buffer.BlockCopy(data, dataLoc, buffer, 0, amount);
                                        }
                                        writer.Write(buffer, 0, amount);
                                        numBytes -= amount;
                                        dataLoc += amount;
                                    }
                                }
                            }
                        }

                        // Move temp files over original files, moving must be much faster then writing.
                        for (int faceIndex = 0; faceIndex < 6; faceIndex++) {
                            // Originals are replaced only after all twelve temp files are
                            // complete, so a failure while writing leaves the previous full set on
                            // disk.
                            foreach (var lod in lods) {
                                string fileName = Path.Combine(rootPath, "f" + faceIndex + ".lod" + lod);
                                string tempFileName = fileName + ".tmp";
                                if (File.Exists(fileName)) File.Delete(fileName);
                                File.Move(tempFileName, fileName);
                            }
                        }

                        UIEndBackgroundTask(UIBackgroundtask);
                        backgroundTaskOpen = false;

                        // Pauses after each save, so queued requests are served about once a
                        // second at most.
                        Thread.Sleep(1000);
                    }
                    catch (DimenMismatchException) {
                        dimen = m_manager.Dimen;
                        // Queues another save so the data is written under the new Dimen.
                        ExecuteSave();
                    }
                    finally {
                        // Ends the background task only when the try block threw before its own
                        // end call.
                        if (backgroundTaskOpen) UIEndBackgroundTask(UIBackgroundtask);
                    }
                }
            }
            catch (MailboxDecomissionedException)
            {
                return;
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception)
            {
                // Any other exception, a file error for example, ends the thread, and no further
                // saves run.
                return;
            }
        }
    }
}
