using System;
using System.Runtime.InteropServices;
using CubeData.Algorithms;

/// <summary>
/// Provides an interface for calling native functions found in the "Native" library.
/// </summary>
public static class CubePlugin
{	
	/// <summary>
	/// Status meaning the native side hit an OpenGL error. The actual GL code is then fetched with
	/// cpGetOpenGLError.
	/// </summary>
	private static readonly uint CP_ENUM_OPEN_GL_ERROR = 4;
	/// <summary>
	/// Every wrapped call reports 0 on success; any other value is surfaced as an error.
	/// </summary>
	private static readonly uint CP_NO_ERROR = 0;

	/// <summary>
	/// Allows a user to call the native version of cpBuildMesh.
	///
	/// \see See cpBuildMesh in the native documentation for more details.
	/// </summary>
	[DllImport ("native")]
	private static extern unsafe int cpBuildMesh(
	    IntPtr vecs,
	    IntPtr normals,
	    IntPtr uvs,
	    IntPtr colors,
	    int vertCount,
		
	    int rOffset,
	    int cOffset,
	
	    int rows,
	    int cols,
	
	    float halfCubeSize,
	    float cubeSize,
	
	    byte* lodO,
		int stride,
		
	    float fade,
		ref int numCubeletsVisible
	    );	
	
	/// <summary>
	/// Allows a user to call the native version of cpCheckCubletsVisible.
	///
	/// \see See cpCheckCubletsVisible in the native documentation for more details.
	/// </summary>
	[DllImport ("native")]
	private static extern unsafe bool cpCheckCubletsVisible(
	    int rOffset,
	    int cOffset,
	
	    int rows,
	    int cols,
	
	    float halfCubeSize,
	    float cubeSize,
	
	    byte* lodO,
		int stride
	    );
	
	/// <summary>
	/// if true then the plugin has been statically linked to the executable otherwise we are 
	/// dynamically linking
	/// this is important because the calling of unmanaged code directly is different between these
	/// two approaches - refer to c# / unity documentation to see why this is the case
	/// </summary>
	private static bool m_staticallyLinked = true;
	
	/// <summary>
	/// static constructor - this will use the first time this class is invoked
	///
	/// this is important because we need to determine whether the plugin has been linked dynamically 
	/// at compile time, since we have a different method for calling static and dynamic methods
	/// </summary>
	static CubePlugin()
	{
		// if calling the native method does not throw an exception then we are dealing with
		// a static link
		try {
			// Probes through the StaticallyLinked import with a zero handle. Only whether it
			// throws matters; the result is discarded.
			StaticallyLinked.CNR_IsFinished(IntPtr.Zero);
		} catch (Exception) {
			// Any exception, such as an unresolved entry point, selects the DynamicallyLinked
			// imports for the rest of the process, because a static constructor runs once.
			m_staticallyLinked = false;
		}
	}
	
	/// <summary>
	/// The entry point C# code written in managed style for invoking the native unamanged version of cpBuildMesh
	/// </summary>
	public static unsafe int cpBuildMesh(
	    IntPtr vecs,
	    IntPtr normals,
	    IntPtr uvs,
	    IntPtr colors,
	    int vertCount,
		
	    int rOffset,
	    int cOffset,
	
	    int rows,
	    int cols,
	
	    float halfCubeSize,
	    float cubeSize,
	
	    MMapData lodO,
		int stride,
		
		float fade,
		ref int numCubeletsVisible
	    )
	{
        // cpBuildMesh and cpCheckCubletsVisible always call the private imports directly and do
        // not consult m_staticallyLinked.
        return cpBuildMesh(vecs, normals, uvs, colors, vertCount,
            rOffset,
		    cOffset,
		
		    rows,
		    cols,
		
		    halfCubeSize,
		    cubeSize,
		
		    lodO.Ptr,
			stride,
			fade,
			ref numCubeletsVisible);
	}
	
	/// <summary>
	/// the entry point for C# code, written in managed style calling the corresponding native, unmanaged version of cpCheckCubletsVisible
	/// </summary>
	public static unsafe bool cpCheckCubletsVisible(
	    int rOffset,
	    int cOffset,
	
	    int rows,
	    int cols,
	
	    float halfCubeSize,
	    float cubeSize,
	
	    MMapData lodO,
		int stride
	    )
	{
		return cpCheckCubletsVisible(rOffset, cOffset, rows, cols, halfCubeSize, cubeSize, lodO.Ptr, stride);
	}
	
	/// <summary>
	/// Calls the native version of cpCopyLOD0ToAlpha8.
	///	\see See cpCopyLOD0ToAlpha8 in the native documentation for more details. This method
	/// will thrown an exception if an error occurs (as parameters are valid there should be no
	/// other errors).
	/// </summary>
	/// <param name="src">The source buffer.</param>
	/// <param name="dst">The intermediate buffer.</param>
	public static void CopyLOD0ToAlpha8(MMapData src, int srcX, int srcY, int width, int height, int srcStride, byte[] dst, int dstX, int dstY, int dstStride)
	{
		// Byte sizes are taken from src.Length and dst.Length themselves rather than from the
		// caller.
		uint status = cpCopyLOD0ToAlpha8(src, src.Length, srcX, srcY, width, height, srcStride, dst, dst.Length, dstX, dstY, dstStride);
		if (status != CP_NO_ERROR) {
			// Status 4 is thrown with the GL error code in place of 4. Any other non-zero status
			// is thrown as a local code.
			if (status == CP_ENUM_OPEN_GL_ERROR){
				throw new CubePluginException(true, cpGetOpenGLError());
			} else {
				throw new CubePluginException(false, status);
			}
		}
	}
	
	/// <summary>
	/// Calls the native version of cpUploadAlpha8ToTexture.
	///	\see See cpUploadAlpha8ToTexture in the native documentation for more details. This method
	/// will thrown an exception if an error occurs (as parameters are valid there should be no
	/// other errors).
	/// </summary>
	public static void UploadAlpha8ToTexture(int textureId, byte[] buffer, int textureWidth, int textureHeight)
	{
		// Only the byte size is derived here; width and height go through as given.
		uint status = cpUploadAlpha8ToTexture(textureId, buffer, buffer.Length, textureWidth, textureHeight);
		
		if (status != CP_NO_ERROR) {
			if (status == CP_ENUM_OPEN_GL_ERROR){
				throw new CubePluginException(true, cpGetOpenGLError());
			} else {
				throw new CubePluginException(false, status);
			}
		}
	}		

	/// <summary>
	/// Provides an implementation of the CubeData API for a Statically Linked Plugin
	/// </summary>
    public static class StaticallyLinked
    {
		/// <summary>
		/// Both classes import the same "native" entry points. Which one is used is decided solely
		/// by m_staticallyLinked.
		/// </summary>
		[DllImport ("native")]
		public static extern unsafe uint
			cpCopyLOD0ToAlpha8(
			    byte* src,
			    int srcByteSize,
			
			    int srcX,
			    int srcY,
			
			    int width,
			    int height,
				int srcStride,
	
			    byte[] dst,
			    int dstByteSize,
				
			    int dstX,
			    int dstY,
			    int dstStride);
		
		[DllImport ("native")]
		public static extern uint
			cpUploadAlpha8ToTexture(
			    int textureId,
			    byte[] buffer,
			    int bufferByteSize,
			
			    int textureWidth,
			    int textureHeight);
		
		[DllImport ("native")]
		public static extern uint
			cpUploadPlatformPackedSpecificToTexture(
			    int textureId,
			    byte[] buffer,
			    int bufferByteSize,
			
			    int textureWidth,
			    int textureHeight);
		
		[DllImport ("native")]
		public static extern uint
			cpGetOpenGLError();
		
        /// <summary>
        /// Used by the static constructor to detect the linking mode.
        /// </summary>
        [DllImport("native")]
        public static extern bool CNR_IsFinished(IntPtr handle);
    }
	
	/// <summary>
	/// Provides an implementation of the CubeData API for a Dynamically Linked Plugin
	/// </summary>
	private static class DynamicallyLinked
	{
		[DllImport ("native")]
		public static extern unsafe uint
			cpCopyLOD0ToAlpha8(
			    byte* src,
			    int srcByteSize,
			
			    int srcX,
			    int srcY,
			
			    int width,
			    int height,
				int srcStride,
	
			    byte[] dst,
			    int dstByteSize,
				
			    int dstX,
			    int dstY,
			    int dstStride);
		
		[DllImport ("native")]
		public static extern uint
			cpUploadAlpha8ToTexture(
			    int textureId,
			    byte[] buffer,
			    int bufferByteSize,
			
			    int textureWidth,
			    int textureHeight);
		
		[DllImport ("native")]
		public static extern uint
			cpUploadPlatformPackedSpecificToTexture(
			    int textureId,
			    byte[] buffer,
			    int bufferByteSize,
			
			    int textureWidth,
			    int textureHeight);
		
		[DllImport ("native")]
		public static extern uint
			cpGetOpenGLError();
	}
	
	public static unsafe uint cpCopyLOD0ToAlpha8(
	    MMapData src,
	    int srcByteSize,
	
	    int srcX,
	    int srcY,
	
	    int width,
	    int height,
		int srcStride,
	
	    byte[] dst,
	    int dstByteSize,
			
		int dstX,
		int dstY,
		int dstStride)
	{
		// The flag is fixed by the static constructor before any wrapper can run.
		if (m_staticallyLinked) {
			return StaticallyLinked.cpCopyLOD0ToAlpha8(src.Ptr, srcByteSize, srcX, srcY, width, height, srcStride, dst, dstByteSize, dstX, dstY, dstStride);
		} else {
			return DynamicallyLinked.cpCopyLOD0ToAlpha8(src.Ptr, srcByteSize, srcX, srcY, width, height, srcStride, dst, dstByteSize, dstX, dstY, dstStride);
		}		
	}
	
	public static uint cpUploadAlpha8ToTexture(
	    int textureId,
	    byte[] buffer,
	    int bufferByteSize,
	
	    int textureWidth,
	    int textureHeight)
	{
		if (m_staticallyLinked) {
			return StaticallyLinked.cpUploadAlpha8ToTexture(textureId, buffer, bufferByteSize, textureWidth, textureHeight);
		} else {
			return DynamicallyLinked.cpUploadAlpha8ToTexture(textureId, buffer, bufferByteSize, textureWidth, textureHeight);
		}
	}
	
	public static uint cpUploadPlatformPackedSpecificToTexture(
	    int textureId,
	    byte[] buffer,
	    int bufferByteSize,
	
	    int textureWidth,
	    int textureHeight)
	{
		if (m_staticallyLinked) {
			return StaticallyLinked.cpUploadPlatformPackedSpecificToTexture(textureId,buffer, bufferByteSize, textureWidth, textureHeight);
		} else {
			return DynamicallyLinked.cpUploadPlatformPackedSpecificToTexture(textureId,buffer, bufferByteSize, textureWidth, textureHeight);
		}
	}
	
	public static uint cpGetOpenGLError()
	{
		if (m_staticallyLinked) {
			return StaticallyLinked.cpGetOpenGLError();
		} else {
			return DynamicallyLinked.cpGetOpenGLError();
		}
	}
	
}

public class CubePluginException : Exception
{
	private bool m_openGL;
	private uint m_errorCode;
	
	/// <summary>
	/// For example, openGL true with code 1282 gives "(OpenGL-0x502)", and a local status 7 gives
	/// "(Local-0x7)".
	/// </summary>
	public CubePluginException(bool openGL, uint errorCode) 
		: base("Cube Plugin has raised an error (" + ((!openGL) ? "Local-" : "OpenGL-") + "0x" + errorCode.ToString("X") + ")")
	{
		m_openGL = openGL;
		m_errorCode = errorCode;
	}
}
