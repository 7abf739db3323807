/*
 * Wraps one IntegratedFace for the game client: it keeps double-buffered LOD2 and LOD4 textures,
 * builds a face texture from asset payloads that start with a 52-byte PVR-style header, and
 * reference-counts those textures by asset id. Edits to the microcube data go through a lock on
 * the CubeManager. A clear of a set microcube records the last tap position in static fields.
 * Unless told otherwise, a clear also passes a FaceHit to the manager's TapPacketiser. Equality
 * and hashing compare face index only.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;
using CubeData;
using CubeData.Algorithms;

namespace CubeData
{
	// Private class to store multiple face data.
	// In case some action removes the references to this file, don't make the client side destroy
	// still needed assets.
	// Should also save memory.
	public class GameFace : IFace
	{
		/// <summary>
		/// Besides giving access to the manager, this instance is the lock object for
		/// SetMicrocubeState, FlushLod0DelayedDiffs, DebugClearRegion and both clear paths.
		/// </summary>
		private CubeManager m_cubeManager;
		private IntegratedFace m_face;
		private GameLod m_lod2;
		private GameLod m_lod4;

		/// <summary>
		/// Maps asset id to a reference-counted texture, so a texture is destroyed only when its
		/// count falls to zero.
		/// </summary>
		private AssetItemList m_assetList = new AssetItemList();
		private GameRaw m_raw;

		private Texture2D faceTexture;
		/// <summary>
		/// Id of the asset this face holds a reference to. It starts at 0, and OnAsset releases it
		/// before taking the next one.
		/// </summary>
		private int m_assetId;

		private OnTextureChangedDelegate textureChangedDelegate;
		/// <summary>
		/// Static, so one last-tap record is shared by every face; LastTapFace says which face it
		/// came from.
		/// </summary>
		private static int m_lastTapPositionY;
		private static int m_lastTapPositionFace;

		private static int m_lastTapPositionX = -1; // presetting to negative for LastTapPositionSet test

		public GameFace(CubeManager cubeManager, IntegratedFace face)
		{
			m_cubeManager = cubeManager;
			m_face = face;
			m_raw = new GameRaw (face.Raw);

			// RenderLod2s returns true, so m_lod2 is built here. The null checks in
			// UpdateLod2Texture and LOD2 cover the other branch.
			if (RenderLod2s) {
				m_lod2 = new GameLod (face.LOD2);
			} else {
				m_lod2 = null;
			}
			m_lod4 = new GameLod(face.LOD4);
		}

		/// <summary>
		/// Explicit accessors keep the combined delegate in a private field, which OnAsset invokes
		/// directly.
		/// </summary>
		public event OnTextureChangedDelegate onTextureChanged
		{
			add {
				textureChangedDelegate = (OnTextureChangedDelegate)Delegate.Combine(textureChangedDelegate, value);
			}
			remove {
				textureChangedDelegate = (OnTextureChangedDelegate)Delegate.Remove(textureChangedDelegate, value);
			}
		}

		private static bool RenderLod2s {
			get {
				return true;
			}
		}

		/// <summary>
		/// A texture with a reference count that starts at 1. Release destroys the texture when the
		/// count reaches exactly zero and returns the count that is left.
		/// </summary>
		public class AssetItem
		{
			public Texture2D m_Tex;
			public int m_nRef;

			public AssetItem( Texture2D tex )
			{
				m_Tex = tex;
				m_nRef = 1;
			}

			public void AddRef()
			{
				m_nRef++;
			}

			public int Release()
			{
				m_nRef--;
				if ( m_nRef == 0 )
				{
					GameObject.Destroy( m_Tex );
					m_Tex = null;
				}
				return m_nRef;
			}
		}

		public class AssetItemList
		{
			private Dictionary<int, AssetItem> m_assets;
			
			public AssetItemList()
			{
				m_assets = new Dictionary<int, AssetItem>();
			}

			/// <summary>
			/// Returns false for an unknown id, which OnAsset takes as the signal to build a new
			/// texture.
			/// </summary>
			public bool AddRef( int nId )
			{
				AssetItem item;
				if ( m_assets.TryGetValue( nId, out item ) )
				{
					item.AddRef();
					return true;
				}
				return false;
			}

			public void AddItem( int nId, Texture2D tex )
			{
				// Dictionary.Add throws on a duplicate id; OnAsset calls this only after AddRef
				// returned false for that id.
				m_assets.Add( nId, new AssetItem( tex ) );
			}

			public void RemoveItem( int nId )
			{
				// -1 means no asset is held, so nothing is released.
				if ( nId == -1 )
				{
					return;
				}

				AssetItem item;
				if ( m_assets.TryGetValue( nId, out item ) )
				{
					// The entry leaves the dictionary only once Release has destroyed its texture.
					if ( item.Release() == 0 )
					{
						m_assets.Remove( nId );
					}
				}
			}
		}

		/// <summary>
		/// Releases the previously held asset, then reuses the texture already loaded under the new
		/// id or decodes a new one. Null data stops after the release, with m_assetId already
		/// updated and no listener notified.
		/// </summary>
		public void OnAsset(int assetId, byte[] data, bool isTop)
		{
			m_assetList.RemoveItem( m_assetId );
			m_assetId = assetId;
			if ( data == null )
			{
				return;
			}
			if ( !m_assetList.AddRef( m_assetId ) )
			{
				TextureFormat eTextureFormat;
				// The texture format follows the platform extension; an unknown extension returns
				// without creating a texture or notifying listeners.
				if ( m_cubeManager.Extension.ToLower().Equals( CubeManager.IOS ) )
				{
					eTextureFormat = TextureFormat.PVRTC_RGB4;
				}
				else if ( m_cubeManager.Extension.ToLower().Equals( CubeManager.OSX ) )
				{
					eTextureFormat = TextureFormat.RGB24;
				}
				else if ( m_cubeManager.Extension.ToLower().Equals( CubeManager.AND ) )
				{
					eTextureFormat = TextureFormat.ETC_RGB4;
				}
				else
				{
					return;
				}

				// 52 bytes is the sum of the fields read below: eleven 4-byte values plus one
				// 8-byte value.
				int nHeaderSize = 52;
				if ( data.Length < nHeaderSize )
				{
					return;
				}

				// parse header
				PVRTextureStruct pvrStruct = new PVRTextureStruct();
				using ( BinaryWriter writer = new BinaryWriter( new MemoryStream() ) )
				{
					writer.Write( data, 0, nHeaderSize );
					using ( BinaryReader reader = new BinaryReader( writer.BaseStream ) )
					{
						// Writing left the stream at position 52, so it is rewound before the
						// fields are read back, little-endian, in struct order.
						reader.BaseStream.Position = 0;
						pvrStruct.version = reader.ReadUInt32();
						pvrStruct.flags = reader.ReadUInt32();
						pvrStruct.pixelFormat = reader.ReadUInt64();
						pvrStruct.colorSpace = reader.ReadUInt32();
						pvrStruct.channelType = reader.ReadUInt32();
						pvrStruct.height = reader.ReadUInt32();
						pvrStruct.width = reader.ReadUInt32();
						pvrStruct.depth = reader.ReadUInt32();
						pvrStruct.numSurfaces = reader.ReadUInt32();
						pvrStruct.numFaces = reader.ReadUInt32();
						pvrStruct.mipMapCount = reader.ReadUInt32();
						pvrStruct.metaDataSize = reader.ReadUInt32();
					}
				}
				// Metadata must fit in the bytes after the header; a 100-byte payload allows at
				// most 48 bytes of metadata.
				if ( pvrStruct.metaDataSize > (uint)( data.Length - nHeaderSize ) )
				{
					return;
				}
				// Texture2D takes int sizes, so zero sizes and sizes above int.MaxValue are
				// rejected.
				if ( pvrStruct.width == 0 || pvrStruct.height == 0 ||
				     pvrStruct.width > (uint)int.MaxValue || pvrStruct.height > (uint)int.MaxValue )
				{
					return;
				}
				// Pixel data starts after the header and the metadata; 16 bytes of metadata put it
				// at offset 68.
				nHeaderSize += (int)pvrStruct.metaDataSize;

				// Point-filtered, clamped, with no mipmaps. Apply(false, true) frees the CPU-side
				// copy, and the pixels arrive through the native plugin below.
				faceTexture = new Texture2D((int)pvrStruct.width, (int)pvrStruct.height, eTextureFormat, false);
				faceTexture.filterMode = FilterMode.Point;
				faceTexture.wrapMode = TextureWrapMode.Clamp;
				faceTexture.Apply(false, true);

				byte[] packedData = new byte[data.Length - nHeaderSize];
				for(int i = 0; i < packedData.Length; ++i ) 
				{
					packedData[i] = data[nHeaderSize + i];
				}

				// The plugin writes the packed bytes into the GPU texture through its native id,
				// and the texture is then registered under m_assetId with a count of 1.
				CubePlugin.cpUploadPlatformPackedSpecificToTexture (faceTexture.GetNativeTextureID(), packedData, packedData.Length, (int)pvrStruct.width, (int)pvrStruct.height);
				m_assetList.AddItem( m_assetId, faceTexture );
			}
			// Listeners fire whether the texture was just built or reused, and receive the isTop
			// flag unchanged.
			if ( textureChangedDelegate != null )
			{
				textureChangedDelegate( faceTexture, isTop );
			}
		}

		public bool SetMicrocubeState(byte[] data, int startx, int starty, int width, int height) {
			bool changed;
			lock (m_cubeManager) {
				changed = m_face.SetMicrocubeData(data, startx, starty, width, height);
			}
			return changed;
		}
		public void FlushLod0DelayedDiffs() {
			lock (m_cubeManager) {
				m_face.FlushLod0DelayedDiffs();
			}
		}

		public IRaw Raw
		{
			get {
				return m_raw;
			}
		}
		
		public int FaceIndex {
			get
			{
				return m_face.FaceIndex;
			}
		}
		
		public bool GetMicrocube(int x, int y) {
			return m_face.GetMicrocube(new Point(x, y));
		}

		public void UpdateLod2Texture() {
			if( m_lod2 != null ) {
				m_lod2.UpdateTexture();
			}
		}
		
		public void UpdateLod4Texture() {
			m_lod4.UpdateTexture();
		}
		
		public ILod LOD2
		{
			get {
				if( m_lod2 != null ) {
					return m_lod2;
				} else {
					// we could choose to not render this, or to render
					// it scaled, or to just return LOD4.
					return m_lod4;
				}
			}
		}

		public ILod LOD4
		{
			get {
				return m_lod4;
			}
		}

		/// <summary>
		/// Clears the bit whether or not it was set. Unless onlyClearMicroCube is true, it then
		/// sends a FaceHit carrying the multiplier and tool id, all under the manager lock.
		/// </summary>
		public void InternalClearSetBit(Point p, int multiplier = 1, int toolInstanceId = 0, bool onlyClearMicroCube = false) {
			lock (m_cubeManager) {
				m_face.ClearMicrocube (p);
				if (!onlyClearMicroCube) {
					FaceHit faceHit = new FaceHit (this, p);
					m_cubeManager.TapPacketiser.UploadHit (faceHit, multiplier, toolInstanceId);
				}
			}
		}
		
		public FaceHit? ClearMicrocube(int x, int y, int multiplier, int toolInstanceId, bool proceedIfCubletMissing = false, bool onlyClearMicroCube = false) {
			return ClearMicrocube (new Point (x, y), multiplier, toolInstanceId, proceedIfCubletMissing, onlyClearMicroCube);
		}
		
		public void DebugClearRegion(Rectangle rect) {
			lock (m_cubeManager) {
				m_face.DebugClearRegion(rect);
			}
		}

		public bool CubletExists(int x, int y) {
			return CubletExists (new Point (x, y));
		}

		public bool CubletExists(Point p) {
			return m_face.GetMicrocube (p);
		}

		public static Point LastTapPosition {
			get {
				return new Point (m_lastTapPositionX, m_lastTapPositionY);
			}
			set {
				m_lastTapPositionX = value.X;
				m_lastTapPositionY = value.Y;
			}
		}

		/// <summary>
		/// Format is "x,y,face", for example "12,40,3". The setter needs at least three
		/// comma-separated tokens and ignores any extra ones; fewer leaves all three fields
		/// unchanged. A token that fails to parse sets its field to 0, so "a,5,2" sets X to 0 and
		/// LastTapPositionSet becomes true.
		/// </summary>
		public static string LastTapPositionString {
			get {
				return m_lastTapPositionX.ToString () + "," + m_lastTapPositionY.ToString () + "," + m_lastTapPositionFace.ToString ();
			}
			set {
				String[] tokens = value.Split(new Char[] { ',' });
				if (tokens.Length >= 3) {
					Int32.TryParse (tokens [0], out m_lastTapPositionX);
					Int32.TryParse (tokens [1], out m_lastTapPositionY);
					Int32.TryParse (tokens [2], out m_lastTapPositionFace);
				}
			}
		}

		public static int LastTapFace{
			get {
				return m_lastTapPositionFace;
			}
			set {
				m_lastTapPositionFace = value;
			}
		}

		public static bool LastTapPositionSet {
			get {
				return m_lastTapPositionX != -1;
			}
		}

		/// <summary>
		/// Records the last tap only when the bit was set. It clears the bit and returns a hit when
		/// the bit was set or proceedIfCubletMissing is true, and returns null otherwise. The
		/// nested lock in InternalClearSetBit is on the same object and is re-entrant.
		/// </summary>
		public FaceHit? ClearMicrocube(Point p, int multiplier, int toolInstanceId, bool proceedIfCubletMissing=false, bool onlyClearMicroCube = false) {
			lock (m_cubeManager) {
				bool cuble = m_face.GetMicrocube (p);
				if (cuble) {
					LastTapPosition = p;
					LastTapFace = FaceIndex;
				}
				if( cuble || proceedIfCubletMissing ) {
					InternalClearSetBit (p, multiplier, toolInstanceId, onlyClearMicroCube);
					return new FaceHit (this, p);
				}
				return null;
			}
		}

		/// <summary>
		/// Hashing by face index matches Equals, so two wrappers of the same face are
		/// interchangeable as dictionary keys.
		/// </summary>
		public override int GetHashCode ()
		{
			return m_face.FaceIndex.GetHashCode ();
		}

		public override bool Equals (object obj)
		{
			GameFace other = obj as GameFace;
			if (other == null) {
				return false;
			}
			return m_face.FaceIndex.Equals(other.m_face.FaceIndex);
		}

		public override string ToString ()
		{
			return string.Format ("[GameFace: FaceIndex={0}]", 
			                      FaceIndex, LOD2, LOD4);
		}

		/// <summary>
		/// Header fields in the order OnAsset reads them, 52 bytes in total.
		/// </summary>
		private struct PVRTextureStruct
		{
			public uint version;
			public uint flags;
			public ulong pixelFormat;
			public uint colorSpace;
			public uint channelType;
			public uint height;
			public uint width;
			public uint depth;
			public uint numSurfaces;
			public uint numFaces;
			public uint mipMapCount;
			public uint metaDataSize;
		}
	}

	/// <summary>
	/// Holds two Alpha8 textures of Stride by Stride for one Lod. Each UpdateTexture call moves to
	/// the other buffer and uploads the Lod data into it, so Texture returns the most recent
	/// upload.
	/// </summary>
	public class GameLod: ILod
	{
		private Lod m_lod;
		private Texture2D m_texture1;
		private Texture2D m_texture2;
		private int bufferIndex;
		private readonly int bufferSize = 2;


		public GameLod(Lod lod)
		{
			m_lod = lod;

			m_texture1 = new Texture2D(lod.Stride, lod.Stride, TextureFormat.Alpha8, false);
			m_texture1.filterMode = FilterMode.Point;
			m_texture1.Apply (false, true);

			m_texture2 = new Texture2D(lod.Stride, lod.Stride, TextureFormat.Alpha8, false);
			m_texture2.filterMode = FilterMode.Point;
			m_texture2.Apply (false, true);
		}
		
		public Texture2D Texture {
			get {
				// intended behaviour is to toggle the buffer rapidly - each frame, if needed (i.e. if there are changes).
				switch (bufferIndex) {
				case 1:
					return m_texture2;
				}
				return m_texture1;
			}
		}

		public float TextureScale {
			get {
				return m_lod.TextureScale;
			}
		}

		public void UpdateTexture() {

			// The index alternates 0, 1, 0, so the first update fills m_texture2. Until then,
			// Texture returns m_texture1 with nothing uploaded.
			bufferIndex++;
			bufferIndex %= bufferSize;
			// intended behaviour is to toggle the buffer rapidly - each frame, if needed (i.e. if there are changes).
			switch (bufferIndex) {
			case 0:
				CubePlugin.UploadAlpha8ToTexture (m_texture1.GetNativeTextureID (), m_lod.Data, m_lod.Stride, m_lod.Stride);				
				break;
			case 1:
				CubePlugin.UploadAlpha8ToTexture (m_texture2.GetNativeTextureID (), m_lod.Data, m_lod.Stride, m_lod.Stride);
				break; 
			}
		}
	}
}
