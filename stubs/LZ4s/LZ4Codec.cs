// Replacement for the outside LZ4s library that RelayConnector imports: only the members it calls,
// in raw LZ4 block format, handed on to K4os.Compression.LZ4.
namespace LZ4s
{
	public static class LZ4Codec
	{
		public static int MaximumOutputLength(int inputLength)
		{
			return K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);
		}

		public static int Encode32(byte[] input, int inputOffset, int inputLength,
			byte[] output, int outputOffset, int outputLength)
		{
			return K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength,
				output, outputOffset, outputLength);
		}

		// Returns the decoded length, or a value <= 0 on bad input.
		public static int Decode32(byte[] input, int inputOffset, int inputLength,
			byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
		{
			return K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength,
				output, outputOffset, outputLength);
		}
	}
}
