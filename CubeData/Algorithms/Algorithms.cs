/*
 * Chooses one of four implementations of the same level-of-detail operations and exposes it
 * through the public static Functions field. The static constructor runs SetupSingleton. When
 * m_debug is set it uses Debug; otherwise it tries the library bound as "native", then the one
 * bound as "CubePlugin", then the managed code, and keeps the first whose IsImplemented returns
 * true. The two native wrappers forward each call to a matching export along with the buffers'
 * lengths, and the managed and Debug classes forward to the SubSampledLOD_* classes instead.
 */
using System;
using System.Runtime.InteropServices;

namespace CubeData.Algorithms
{
    public static class Algorithms
    {
        /// <summary>
        /// Carries the failing entry name and the native return code; the message shows the code in
        /// hex, so a code of 26 reads "Local-0x1A".
        /// </summary>
        public class AlgorithmException : System.Exception
        {
            public AlgorithmException(string algorithm, uint errorCode)
                : base(string.Format("Cube Plugin.{0} has raised an error (Local-0x{1})", algorithm, errorCode.ToString("X")))
            {
                m_algorithm = algorithm;
                m_errorCode = errorCode;
            }

            private uint m_errorCode;
            private string m_algorithm;
        }

        /// <summary>
        /// Every implementation fills this contract. The UpdateSubSampledData overloads fold a
        /// one-bit-per-cell raw grid into a byte-per-cell LOD grid: the form with lodX and lodY
        /// updates one LOD cell, and the other form updates all of them. lod is a power-of-two
        /// exponent, so lod 2 covers 4×4 raw cells.
        /// </summary>
        public interface IFunctions
        {
            /// <summary>
            /// SetupSingleton tests IsImplemented to decide whether to fall back; IsNative and
            /// GetImplementationName return fixed values that describe the chosen class.
            /// </summary>
            bool IsImplemented();
            bool IsNative();
            void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY);
            void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride);
            void Inject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferOffset, int srcStride, byte[] dstBuffer, int dstStride);
            unsafe int ScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride);
            string GetImplementationName();
        }

        /// <summary>
        /// Binds to the library named "native". Its externs and method bodies match
        /// DynamicNative's, so the two classes differ only in the library name and the name they
        /// report.
        /// </summary>
        private class StaticNative : IFunctions
        {
            [DllImport("native")]
            private static extern unsafe uint cpUpdateSubSampledDataPoint(byte* rawBuffer, int rawBufferSize, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodBufferSize, int lodStride, int lodX, int lodY);
            [DllImport("native")]
            private static extern unsafe uint cpUpdateSubSampledDataWhole(byte* rawBuffer, int rawBufferSize, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodBufferSize, int lodStride);
            [DllImport("native")]
            private static extern uint cpInject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferLength, int srcByteOffset, int srcStride, byte[] dstBuffer, int dstBufferLength, int dstStride);
            [DllImport("native")]
            private static extern unsafe int cpScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride);
            /// <summary>
            /// Only a zero return counts as success. The update and inject wrappers below throw an
            /// AlgorithmException for any other value.
            /// </summary>
            private static readonly uint CP_NO_ERROR = 0;
            private static readonly uint CP_ENUM_BIT_NOT_FOUND = 6;

            /// <summary>
            /// Probes the library by calling one export with null buffers and zero sizes; only a
            /// missing library or entry point counts as absent.
            /// </summary>
            public unsafe bool IsImplemented()
            {
                bool rval = false;
                try
                {
                    // The return code is discarded, so a nonzero result still counts as
                    // implemented. Exceptions other than the two caught below propagate, and
                    // because this runs from the static constructor they surface as a
                    // TypeInitializationException the first time Algorithms is touched.
                    cpUpdateSubSampledDataWhole(null, 0, 0, 0, 0, null, 0, 0);
                    rval = true;
                }
                catch (System.EntryPointNotFoundException)
                {
                    rval = false;
                }
                catch (System.DllNotFoundException)
                {
                    rval = false;
                }
                return rval;
            }

            public bool IsNative()
            {
                return true;
            }

            public unsafe void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
            {

                // Passes the mapped buffer's pointer with its length and the managed array with
                // its length, so the native side receives bounds for both; lodX and lodY select
                // the one LOD cell to refresh.
                uint ret = cpUpdateSubSampledDataPoint(rawBuffer.Ptr, rawBuffer.Length, rawStride, rawDimen, lod, lodBuffer, lodBuffer.Length, lodStride, lodX, lodY);
                if (ret != CP_NO_ERROR)
                {
                    throw new AlgorithmException("cpUpdateSubSampledData", ret);
                }
            }

            public unsafe void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride)
            {
                // Whole-grid variant: the same arguments without the cell coordinates.
                uint ret = cpUpdateSubSampledDataWhole(rawBuffer.Ptr, rawBuffer.Length, rawStride, rawDimen, lod, lodBuffer, lodBuffer.Length, lodStride);
                if (ret != CP_NO_ERROR)
                {
                    throw new AlgorithmException("cpUpdateSubSampledData", ret);
                }
            }

            public unsafe int ScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride)
            {
                // The native result is returned as is, with no error check, unlike the other
                // wrappers.
                int c = cpScanLOD0Area(x, y, w, h, lod0data, lod0stride, lod2data, lod2stride, lod4data, lod4stride);
                return c;
            }

            public void Inject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferOffset, int srcStride, byte[] dstBuffer, int dstStride)
            {
                // The interface takes srcBufferOffset before srcStride, but the export expects the
                // source length first and the offset after it, so the arguments are reordered
                // here.
                uint ret = cpInject4bppSubSampledData(lodDimen, srcBuffer, srcBuffer.Length, srcBufferOffset, srcStride, dstBuffer, dstBuffer.Length, dstStride);
                if (ret != CP_NO_ERROR)
                {
                    throw new AlgorithmException("cpUpdateSubSampledData", ret);
                }
            }

            public string GetImplementationName()
            {
                return "Static Native";
            }
        }

        /// <summary>
        /// Same as StaticNative but bound to "CubePlugin"; SetupSingleton tries it only when
        /// StaticNative's probe fails.
        /// </summary>
        private class DynamicNative : IFunctions
        {
            [DllImport("CubePlugin")]
            private static extern unsafe uint cpUpdateSubSampledDataPoint(byte* rawBuffer, int rawBufferSize, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodBufferSize, int lodStride, int lodX, int lodY);
            [DllImport("CubePlugin")]
            private static extern unsafe uint cpUpdateSubSampledDataWhole(byte* rawBuffer, int rawBufferSize, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodBufferSize, int lodStride);
            [DllImport("CubePlugin")]
            private static extern uint cpInject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferLength, int srcByteOffset, int srcStride, byte[] dstBuffer, int dstBufferLength, int dstStride);
            [DllImport("CubePlugin")]
            private static extern unsafe int cpScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride);
            private static readonly uint CP_NO_ERROR = 0;
            private static readonly uint CP_ENUM_BIT_NOT_FOUND = 6;


            public unsafe bool IsImplemented()
            {
                bool rval = false;
                try
                {
                    // Same probe as StaticNative: only a missing library or export marks this
                    // class as absent.
                    cpUpdateSubSampledDataWhole(null, 0, 0, 0, 0, null, 0, 0);
                    rval = true;
                }
                catch (System.EntryPointNotFoundException)
                {
                    rval = false;
                }
                catch (System.DllNotFoundException)
                {
                    rval = false;
                }
                return rval;
            }

            public bool IsNative()
            {
                return true;
            }

            public unsafe void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
            {

                uint ret = cpUpdateSubSampledDataPoint(rawBuffer.Ptr, rawBuffer.Length, rawStride, rawDimen, lod, lodBuffer, lodBuffer.Length, lodStride, lodX, lodY);
                if (ret != CP_NO_ERROR)
                {
                    throw new AlgorithmException("cpUpdateSubSampledData", ret);
                }
            }

            public unsafe void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride)
            {
                uint ret = cpUpdateSubSampledDataWhole(rawBuffer.Ptr, rawBuffer.Length, rawStride, rawDimen, lod, lodBuffer, lodBuffer.Length, lodStride);
                if (ret != CP_NO_ERROR)
                {
                    throw new AlgorithmException("cpUpdateSubSampledData", ret);
                }
            }

            public unsafe int ScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride)
            {
                int c = cpScanLOD0Area(x, y, w, h, lod0data, lod0stride, lod2data, lod2stride, lod4data, lod4stride);
                return c;
            }

            public void Inject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferOffset, int srcStride, byte[] dstBuffer, int dstStride)
            {
                uint ret = cpInject4bppSubSampledData(lodDimen, srcBuffer, srcBuffer.Length, srcBufferOffset, srcStride, dstBuffer, dstBuffer.Length, dstStride);
                if (ret != CP_NO_ERROR)
                {
                    throw new AlgorithmException("cpUpdateSubSampledData", ret);
                }
            }

            public string GetImplementationName()
            {
                return "Dynamic Native";
            }
        }
        
        /// <summary>
        /// Managed fallback for when neither library loads. Its IsImplemented returns true, so
        /// SetupSingleton stops here.
        /// </summary>
        private class UnsafeManaged : IFunctions
        {
            public UnsafeManaged()
            {

            }

            public bool IsImplemented()
            {
                return true;
            }

            public bool IsNative()
            {
                return false;
            }

            public void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
            {
                // lod 2 goes to the specialised class and every other lod to the general per-texel
                // counter. The single-cell lod 2 path still ends in the general code, because
                // Update_LOD2Texel delegates there.
                if (lod == 2)
                {
                    SubSampledLOD_Lod2Optimised.Update_LOD2Texel(rawBuffer, rawStride, rawDimen, lodBuffer, lodStride, lodX, lodY);
                }
                else
                {
                    SubSampledLOD_GeneralOptimised.Update_GeneralSolutionTexel(rawBuffer, rawStride, rawDimen, lod, lodBuffer, lodStride, lodX, lodY);
                }
            }

            public void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride)
            {
                // For the whole grid, lod 2 uses the byte-at-a-time nibble routine, which produces
                // two LOD cells per raw byte.
                if (lod == 2)
                {
                    SubSampledLOD_Lod2Optimised.Update_LOD2(rawBuffer, rawStride, rawDimen, lodBuffer, lodStride);
                }
                else
                {
                    SubSampledLOD_GeneralOptimised.Update_GeneralSolution(rawBuffer, rawStride, rawDimen, lod, lodBuffer, lodStride);
                }
            }

            public string GetImplementationName()
            {
                return "Unsafe Managed";
            }

            public void Inject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferOffset, int srcStride, byte[] dstBuffer, int dstStride)
            {
                // Reuses the debug class's nibble expansion; no optimised version of this step
                // exists.
                SubSampledLOD_Debug.Inject4bppSubSampledData(lodDimen, srcBuffer, srcBufferOffset, srcStride, dstBuffer, dstStride);
            }

            public unsafe int ScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride)
            {
                return 0;
            }
        }

        /// <summary>
        /// Routes every operation through the bit-by-bit SubSampledLOD_Debug code; SetupSingleton
        /// picks it only when m_debug is true.
        /// </summary>
        private class Debug: IFunctions
        {
            public Debug()
            {
            }

            public bool IsImplemented()
            {
                return true;
            }

            public bool IsNative()
            {
                return false;
            }

            public void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
            {
                SubSampledLOD_Debug.UpdateSubSampledData(rawBuffer, rawStride, rawDimen, lod, lodBuffer, lodStride, lodX, lodY);
            }

            public void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride)
            {
                SubSampledLOD_Debug.UpdateSubSampledData(rawBuffer, rawStride, rawDimen, lod, lodBuffer, lodStride);
            }

            public void Inject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcBufferOffset, int srcStride, byte[] dstBuffer, int dstStride)
            {
                SubSampledLOD_Debug.Inject4bppSubSampledData(lodDimen, srcBuffer, srcBufferOffset, srcStride, dstBuffer, dstStride);
            }

            public unsafe int ScanLOD0Area(int x, int y, int w, int h, byte* lod0data, int lod0stride, byte[] lod2data, int lod2stride, byte[] lod4data, int lod4stride)
            {
                return 0;
            }

            public string GetImplementationName()
            {
                return "Debug";
            }
        }

        /// <summary>
        /// Assigned by the static constructor; the field is public and writable, so callers can
        /// replace the implementation afterwards.
        /// </summary>
        public static IFunctions Functions;
        /// <summary>
        /// Read only by SetupSingleton; while it is false, Debug is never chosen.
        /// </summary>
        private static bool m_debug = false;

        static Algorithms()
        {
            SetupSingleton();
        }

        /// <summary>
        /// Order matters: each native candidate is created and probed in turn, and the managed
        /// class comes last because it needs no library.
        /// </summary>
        private static void SetupSingleton()
        {
            if (m_debug)
            {
                Functions = new Debug();
            }
            else
            {
                Functions = new StaticNative();
                if (!Functions.IsImplemented())
                {
                    Functions = new DynamicNative();
                    if (!Functions.IsImplemented())
                    {
                        Functions = new UnsafeManaged();
                    }
                }
            }
        }
    }
}
