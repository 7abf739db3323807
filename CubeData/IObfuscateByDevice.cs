/*
 * Pairs a forward and reverse byte-array transform, each also returning a digest.
 */
namespace CubeData {
interface IObfuscateByDevice
{
   byte[] ObfuscateByDevice( byte[] payload, out byte[] digest);
   byte[] DeobfuscateByDevice( byte[] ciphertext, out byte[] digest);
}
}
