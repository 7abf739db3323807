/*
 * Keeps each asset id's status, reference count and, while referenced, its decoded bytes, and
 * moves assets between server, disk and memory. Public calls run under lock(this) and push jobs
 * into m_jobMailbox. The thread started in the constructor runs ThreadProc, which takes those jobs
 * in turn, so every Async_ method runs on that one thread. An unseen id is checked on disk and
 * then either loaded or sent to AssetDownloader, whose reply comes back through
 * HandleAssetDownloaded. Received bytes are written to disk as-is, then decoded, unpacked if a tar
 * asset, gunzipped, and kept in memory only while referenced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Ionic.Zlib;
using UnityEngine;

namespace CubeData
{
    public class AssetManager
    {
        CubeManager m_manager;
        /// <summary>
        /// Decoded bytes for assets whose status is Available; an entry is removed when the asset's
        /// last reference is released.
        /// </summary>
        Dictionary<int, byte[]> m_inMemoryAssets = new Dictionary<int, byte[]>();
        Dictionary<int, AssetStatus> m_assetStatus = new Dictionary<int, AssetStatus>();
        /// <summary>
        /// Number of RequestAssetInMemory calls not yet matched by ReleaseAssetInMemory; an id with
        /// no entry counts as zero.
        /// </summary>
        Dictionary<int, int> m_assetReferenceCount = new Dictionary<int, int>();
        System.Threading.Thread m_thread;
        string m_persistPath;
        /// <summary>
        /// Time each asset last entered Error; TriggerAssetRun reads it to decide when a retry is
        /// allowed.
        /// </summary>
        Dictionary<int, DateTime> m_assetErrorTimestamps = new Dictionary<int, DateTime>();
        /// <summary>
        /// Ids marked through CheckAssetOnDisk as tar archives; they are unpacked into a directory
        /// beside their file and are never taken off this list.
        /// </summary>
        List<int> m_Tarballs = new List<int>();

        /// <summary>
        /// Seconds an asset stays in Error before a new trigger may request it again.
        /// </summary>
        const double AssetErrorTimeout = 5;

        /// <summary>
        /// Worker-thread job that reads an asset's file from disk and processes it.
        /// </summary>
        class LoadAssetJob : IJob
        {
            int m_assetId;

            public LoadAssetJob(int assetId)
            {
                m_assetId = assetId;
            }

            public void Process(AssetManager manager)
            {
                manager.Async_LoadAsset(m_assetId);
            }
        }

        /// <summary>
        /// Worker-thread job that decides whether an asset is already on disk or must be
        /// downloaded.
        /// </summary>
        class RequestAssetJob : IJob
        {
            int m_assetId;

            public RequestAssetJob(int assetId)
            {
                m_assetId = assetId;
            }

            public void Process(AssetManager manager)
            {
                manager.Async_RequestAsset(m_assetId);
            }
        }

        /// <summary>
        /// Worker-thread job carrying a downloader reply, which is null when the server returned an
        /// error code.
        /// </summary>
        class ProcessDownloadedAsset : IJob
        {
            int m_assetId;
            byte[] m_payload;

            public ProcessDownloadedAsset(int assetId, byte[] payload)
            {
                m_assetId = assetId;
                m_payload = payload;
            }

            public void Process(AssetManager manager)
            {
                manager.Async_HandleDownloadedAsset(m_assetId, m_payload);
            }
        }

        /// <summary>
        /// Usual path: Unknown, Requested, then OnDisk, LoadingFromDisk or Downloading; a download
        /// passes through Caching, any decode through Processing, and a finished asset ends as
        /// Available when referenced or OnDisk when not. Error can follow any failing step.
        /// </summary>
        public enum AssetStatus
        {
            Unknown,
            Requested,
            LoadingFromDisk,
            Downloading,
            Processing,
            Caching,
            Available,
            OnDisk,
            Error,
        }

        public string AssetPath
        {
            get { return Path.Combine(m_persistPath, "assets"); }
        }

        interface IJob
        {
            void Process(AssetManager assetManager);
        }

        Mailbox<IJob> m_jobMailbox = new Mailbox<IJob>();

        public AssetManager(CubeManager manager, string persistPath)
        {
            m_persistPath = persistPath;
            m_manager = manager;
            m_thread = new System.Threading.Thread(new ThreadStart(ThreadProc));
            m_thread.Start();
        }

        public int GetAssetRefCount(int assetId)
        {
            // lock(this) is re-entrant, so methods that already hold the lock can call this and
            // GetAssetStatus freely.
            lock (this)
            {
                if (m_assetReferenceCount.ContainsKey(assetId))
                {
                    return m_assetReferenceCount[assetId];
                }
                return 0;
            }
        }

        public AssetStatus GetAssetStatus(int assetId)
        {
            lock (this)
            {
                if (m_assetStatus.ContainsKey(assetId))
                {
                    return m_assetStatus[assetId];
                }
                return AssetStatus.Unknown;
            }
        }

        public byte[] GetAsset(int assetId)
        {
            lock (this)
            {
                // Returns the bytes only when the status is Available; any other status, OnDisk
                // included, gives null, and reaching Available needs a reference from
                // RequestAssetInMemory.
                return GetAssetStatus(assetId) == AssetStatus.Available ? m_inMemoryAssets[assetId] : null;
            }
        }

        /// <summary>
        /// Gunzips a whole buffer: on the iPhone player it uses one
        /// GZipStream.UncompressBufferPartial call, elsewhere it copies a GZipStream into a
        /// MemoryStream. Any exception yields null instead of being thrown.
        /// </summary>
        static byte[] Decompress(byte[] compressed)
        {
            try
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return GZipStream.UncompressBufferPartial(compressed, 0, compressed.Length, 0);
                }
                else
                {
                    using (MemoryStream compressedStream = new MemoryStream(compressed), decompressedStream = new MemoryStream())
                    {
                        using (GZipStream gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                        {
                            gzipStream.CopyTo(decompressedStream);
                        }
                        return decompressedStream.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string GetAssetFileName(int assetId)
        {
            // Asset 42 maps to "<persistPath>/assets/42"; a tar asset also uses "42tar/" for its
            // unpacked files and, briefly, "42.tar.gz".
            return System.IO.Path.Combine(AssetPath, assetId.ToString());
        }

        void Async_RequestAsset(int assetId)
        {
            string path = GetAssetFileName(assetId);
            bool tarball = m_Tarballs.Contains(assetId);
            // A plain asset counts as present when its file exists; a tar asset also needs its
            // unpacked directory, so one without that directory is downloaded again.
            if (File.Exists(path) && ((tarball && Directory.Exists(path + "tar")) || !tarball))
            {
                lock (this)
                {
                    // With no references the file stays on disk unread; with references a
                    // LoadAssetJob is queued to decode it into memory.
                    if (GetAssetRefCount(assetId) <= 0)
                    {
                        SetAssetStatus(assetId, AssetStatus.OnDisk);
                    }
                    else
                    {
                        SetAssetStatus(assetId, AssetStatus.LoadingFromDisk);
                        m_jobMailbox.Enqueue(new LoadAssetJob(assetId));
                    }
                }
            }
            else
            {
                SetAssetStatus(assetId, AssetStatus.Downloading);
                m_manager.AssetDownloader.RequestAssetDownload(assetId);
            }
        }
        

        void Async_HandleDownloadedAsset(int assetId, byte[] ciphertext)
        {
            // A null or empty payload is how AssetDownloader reports a server error code.
            if (ciphertext == null || ciphertext.Length == 0)
            {
                SetAssetStatus(assetId, AssetStatus.Error);
                return;
            }

            SetAssetStatus(assetId, AssetStatus.Caching);
            string assetPath = GetAssetFileName(assetId);
            // Write asset
            try
            {
                // The payload is stored exactly as received, before decoding, so Async_LoadAsset
                // later reads the same bytes and runs them through the same processing.
                File.WriteAllBytes(assetPath, ciphertext);
            }
            catch (Exception)
            {
                SetAssetStatus(assetId, AssetStatus.Error);
                return;
            }

            // Check number of references
            bool shouldProcessAndDecompress = true;
            bool isTarball = m_Tarballs.Contains(assetId);
            lock (this)
            {
                // Unreferenced plain assets stop here as OnDisk; tar assets are processed anyway
                // so their directory gets unpacked, which Async_RequestAsset checks for.
                if (GetAssetRefCount(assetId) <= 0 && !isTarball)
                {
                    SetAssetStatus(assetId, AssetStatus.OnDisk);
                    shouldProcessAndDecompress = false;
                }
            }

            // Decompress and Deobfuscate the Data
            if (shouldProcessAndDecompress)
            {
                Async_ProcessRawAssetData(assetId, ciphertext);
            }

           
                
        }
       
        /// <summary>
        /// Native unpack routine taking the archive path and the output root; TarDisUnpack passes
        /// its int result through unchanged.
        /// </summary>
        [DllImport("native",EntryPoint="_TarDisUnpack")]
        private static extern int _TarDisUnpack(string pInput,string pOutputRoot);

        public static int TarDisUnpack(string pInput, string pOut)
        {
            return _TarDisUnpack(pInput, pOut);
        }

        void Async_ProcessRawAssetData(int assetId, byte[] ciphertext)
        {
            if (ciphertext == null || ciphertext.Length == 0)
            {
                SetAssetStatus(assetId, AssetStatus.Error);
                return;
            }

            SetAssetStatus(assetId, AssetStatus.Processing);
            byte[] decrypted;
            byte[] plaintext;
            try
            {
                // The call through m_manager turns the stored bytes into the array that is
                // unpacked or gunzipped below; any exception marks the asset Error.
                decrypted = m_manager.Facebook.DeobfuscateAsset(ciphertext,out plaintext);
            }
            catch (Exception)
            {
                SetAssetStatus(assetId, AssetStatus.Error);
                return;
            }

            bool isTarball = m_Tarballs.Contains(assetId);
            if (isTarball)
            {
                // Decoded tar data is written to "<id>.tar.gz", unpacked into "<id>tar/" and the
                // archive deleted; the finally block removes the archive even when unpacking
                // throws.
                string tarballPath = GetAssetFileName(assetId) + ".tar.gz";
                var targetPath = GetAssetFileName(assetId) + "tar/";
                try
                {
                    File.WriteAllBytes(tarballPath, decrypted);
                    TarDisUnpack(tarballPath, targetPath);
                    File.Delete(tarballPath);
                    lock (this)
                    {
                        int refCount = GetAssetRefCount(assetId);
                        // Without references the unpacked directory is all that is needed; with
                        // references the same decoded bytes go on to be gunzipped into memory
                        // below.
                        if (refCount <= 0)
                        {
                            SetAssetStatus(assetId, AssetStatus.OnDisk);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    SetAssetStatus(assetId, AssetStatus.Error);
                    return;
                }
                finally
                {
                    if (File.Exists(tarballPath))
                    {
                        File.Delete(tarballPath);
                    }
                }
            }

            byte[] data;
            try
            {
                data = AssetManager.Decompress(decrypted);
            }
            catch (Exception)
            {
                SetAssetStatus(assetId, AssetStatus.Error);
                return;
            }
            lock (this)
            {
                // The count is read again because ReleaseAssetInMemory may have run on another
                // thread during decoding; an asset released by then ends OnDisk and its bytes are
                // not kept.
                int refCount = GetAssetRefCount(assetId);
                if (refCount <= 0)
                {
                    SetAssetStatus(assetId, AssetStatus.OnDisk);
                }
                else
                {
                    m_inMemoryAssets.Add(assetId, data);
                    SetAssetStatus(assetId, AssetStatus.Available);
                }
            }
            
        }
      
        void Async_LoadAsset(int assetId)
        {
            byte[] ciphertext;
            string path = GetAssetFileName(assetId);
            try
            {
                // Reads the file written by Async_HandleDownloadedAsset; an unreadable or missing
                // file marks Error, and a retry after the timeout goes through Async_RequestAsset,
                // which downloads it again if the file is gone.
                ciphertext = File.ReadAllBytes(path);   
            }
            catch (Exception)
            {
                SetAssetStatus(assetId, AssetStatus.Error);
                return;
            }

            Async_ProcessRawAssetData(assetId, ciphertext);
        }

        void SetAssetStatus(int assetId, AssetStatus status)
        {
            lock (this)
            {
                var prevStatus = GetAssetStatus(assetId);
                // Setting the same status again does nothing, so an existing Error timestamp is
                // kept.
                if (status != prevStatus)
                {

                    m_assetStatus[assetId] = status;
                    // Each entry into Error records the time and leaving Error removes it, so
                    // TriggerAssetRun finds a timestamp for every asset in Error.
                    if (status == AssetStatus.Error)
                    {
                        m_assetErrorTimestamps[assetId] = DateTime.Now;
                    }
                    else
                    {
                        if (m_assetErrorTimestamps.ContainsKey(assetId))
                        {
                            m_assetErrorTimestamps.Remove(assetId);
                        }
                    }
                }
            }
        }

        public void ThreadProc()
        {
            var rootPath = AssetPath;
            // With AutoClearCacheOnInit set, every cached asset file is deleted before any job
            // runs, so assets are fetched again.
            if (m_manager.AutoClearCacheOnInit && Directory.Exists(rootPath))
            {
                Directory.Delete(rootPath, true);
            }
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }
            while (true)
            {
                // Jobs run one at a time in the order taken, so no two Async_ methods overlap.
                IJob job = m_jobMailbox.Dequeue();
                job.Process(this);
            }
        }

        void TriggerAssetRun(int assetId)
        {
            lock (this)
            {
                AssetStatus status = GetAssetStatus(assetId);
                if (status == AssetStatus.Error)
                {
                    // An asset that failed at second 0 and is triggered at second 3 stays in Error
                    // with nothing queued; triggered at second 6 it is reset to Unknown and
                    // requested again.
                    if (DateTime.Now.Subtract(m_assetErrorTimestamps[assetId]).TotalSeconds > AssetErrorTimeout)
                    {
                        SetAssetStatus(assetId, AssetStatus.Unknown);
                        status = AssetStatus.Unknown;
                    }
                }
                // Only Unknown, and OnDisk with references, cause work; Requested, the in-progress
                // states, Available and a recent Error are left alone, so repeated triggers queue
                // no duplicate jobs.
                if (status == AssetStatus.Unknown)
                {
                    SetAssetStatus(assetId, AssetStatus.Requested);
                    m_jobMailbox.Enqueue(new RequestAssetJob(assetId));
                }
                else if (status == AssetStatus.OnDisk)
                {
                    // An OnDisk asset is loaded into memory only while someone holds a reference;
                    // CheckAssetOnDisk alone leaves it on disk.
                    int refCount = GetAssetRefCount(assetId);
                    if (refCount > 0)
                    {
                        SetAssetStatus(assetId, AssetStatus.LoadingFromDisk);
                        m_jobMailbox.Enqueue(new LoadAssetJob(assetId));
                    }
                }
            }
        }

        public void CheckAssetOnDisk(int assetId,bool tarball=false)
        {
            lock (this)
            {
                // The tar flag is set before TriggerAssetRun because the worker reads m_Tarballs
                // to decide whether the asset is complete on disk and whether to unpack it.
                if (tarball && !m_Tarballs.Contains(assetId))
                {
                    m_Tarballs.Add(assetId);
                }
                TriggerAssetRun(assetId);
            }
        }

        /// <summary>
        /// Each call adds one reference and is balanced by one ReleaseAssetInMemory; the first
        /// call's trigger starts a load or download, and later triggers find the work under way.
        /// </summary>
        public void RequestAssetInMemory(int assetId)
        {
            lock (this)
            {
                if (!m_assetReferenceCount.ContainsKey(assetId))
                {
                    m_assetReferenceCount[assetId] = 1;
                }
                else
                {
                    m_assetReferenceCount[assetId] = m_assetReferenceCount[assetId] + 1;
                }

                TriggerAssetRun(assetId);
            }
        }

        public void ReleaseAssetInMemory(int assetId)
        {
            lock (this)
            {
                int references = 0;

                if (m_assetReferenceCount.ContainsKey(assetId))
                {
                    references = m_assetReferenceCount[assetId];
                    if (references >= 0)
                    {
                        references--;
                    }
                    else
                    {
                        references = 0;
                    }
                    
                    // At zero the entry is removed, so GetAssetRefCount reports 0 for the id.
                    if (references == 0)
                    {
                        m_assetReferenceCount.Remove(assetId);
                    }
                    else
                    {
                        m_assetReferenceCount[assetId] = references;
                    }
                }

                // Two requests then one release leave a count of 1 and the bytes stay; a second
                // release reaches 0, frees them and sets OnDisk. An asset still being processed is
                // handled by the worker's own recheck of the count.
                if (references == 0 && GetAssetStatus(assetId) == AssetStatus.Available)
                {
                    m_inMemoryAssets.Remove(assetId);
                    SetAssetStatus(assetId, AssetStatus.OnDisk);
                }
            }
        }

        /// <summary>
        /// Called by AssetDownloader; the payload is only queued, so file writes and decoding
        /// happen on the worker thread.
        /// </summary>
        internal void HandleAssetDownloaded(int assetId, byte[] payload)
        {
            m_jobMailbox.Enqueue(new ProcessDownloadedAsset(assetId, payload));
        }


    }
}
