// Replacement for the outside BlowFishCS library that RelayConnector imports: only the members it
// calls. Blowfish in CBC mode; the block cipher itself is BouncyCastle's BlowfishEngine.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace BlowFishCS
{
	public class BlowFish
	{
		private const int BLOCK_SIZE = 8;

		private readonly BlowfishEngine m_Encryptor = new BlowfishEngine();
		private readonly BlowfishEngine m_Decryptor = new BlowfishEngine();

		public byte[] IV = new byte[BLOCK_SIZE];

		public BlowFish(byte[] key)
		{
			m_Encryptor.Init(true, new KeyParameter(key));
			m_Decryptor.Init(false, new KeyParameter(key));
		}

		public void SetRandomIV()
		{
			IV = new byte[BLOCK_SIZE];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
				rng.GetBytes(IV);
		}

		// Zero-pads the data to whole blocks.
		public byte[] Encrypt_CBC(byte[] data)
		{
			byte[] result = new byte[(data.Length + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE];
			Array.Copy(data, result, data.Length);
			byte[] chain = (byte[])IV.Clone();
			for (int pos = 0; pos < result.Length; pos += BLOCK_SIZE)
			{
				for (int i = 0; i < BLOCK_SIZE; i++)
					result[pos + i] ^= chain[i];
				m_Encryptor.ProcessBlock(result, pos, result, pos);
				Array.Copy(result, pos, chain, 0, BLOCK_SIZE);
			}
			return result;
		}

		public byte[] Decrypt_CBC(byte[] data)
		{
			byte[] result = new byte[data.Length / BLOCK_SIZE * BLOCK_SIZE];
			byte[] chain = (byte[])IV.Clone();
			for (int pos = 0; pos < result.Length; pos += BLOCK_SIZE)
			{
				m_Decryptor.ProcessBlock(data, pos, result, pos);
				for (int i = 0; i < BLOCK_SIZE; i++)
					result[pos + i] ^= chain[i];
				Array.Copy(data, pos, chain, 0, BLOCK_SIZE);
			}
			return result;
		}
	}
}
