/*
 * Pairs a byte payload with its sequence number.
 */
namespace CubeData {
	public struct SequencedPacket
	{
		public byte[] Data;
		public int SequenceNumber;

		public SequencedPacket(byte[] data, int sequenceNumber)
		{
			Data = data;
			SequenceNumber = sequenceNumber;
		}
	}
}
