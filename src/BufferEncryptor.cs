/*
 * XORs each byte of a stream with the next value from a RandomSequence seeded by the key, starting
 * that sequence over every MAX_DATAPACK_SIZE bytes counted from stream position zero. The same key
 * and position therefore always give the same mask byte, so encrypting and decrypting run
 * identical steps. A new instance given a start position can continue a stream partway through.
 */
using System;

namespace VALRELIO.Services.FileService
{
    class BufferEncryptor
    {
        public const int MAX_DATAPACK_SIZE = 64 * 1024 - 9;
        private const int RANDOM_RANGE = 192;
        private RandomSequence _randSeq;
        private int _key = 0;
        private Int64 _globalPosition;
        /// <summary>
        /// Adds the file size to the key when the sum fits in an int, e.g. key 100 and size 5000
        /// give 5100; otherwise the key is returned unchanged.
        /// </summary>
        public static int GetRealKey(int key, Int64 fileSize)
        {
            if ((key + fileSize) <= int.MaxValue)
            {
                return Convert.ToInt32(fileSize) + key;
            }
            return key;
        }
        public BufferEncryptor(int key, Int64 globalPosition = 0)
        {
            _key = key;
            _randSeq = new RandomSequence(_key, RANDOM_RANGE);
            _globalPosition = globalPosition;

            // 在加解密的中间位置，确保(globalPosition % MAX_DATAPACK_SIZE)值与最开始时刻一致，
            // 需要保证随机数请求顺序的执行顺序完全一致，最开始加密时如此，解密时也如此。
            if (_globalPosition > 0)
            {
                // Skips one value for each byte already used in the current pack, e.g. position 5
                // skips five, so the next byte gets the sixth value. A position that is an exact
                // multiple of the pack size skips nothing, because the next byte starts the
                // sequence over anyway.
                Int64 posMod = _globalPosition % MAX_DATAPACK_SIZE;
                if (posMod > 0)
                {
                    for (int j = 0; j < posMod; j++)
                    {
                        _randSeq.Next();
                    }
                }
            }
        }

        public void DecryptBuffer(ref byte[] buffer, int size)
        {
            // An empty size, or a size larger than the buffer, leaves the buffer and the position
            // unchanged.
            if (size <= 0 || buffer.Length < size)
            {
                return;
            }
            for (int i = 0; i < size; i++)
            {
                _globalPosition++;
                // Starts the sequence over before the bytes at positions 0, 65527, 131054 and so
                // on, which matches the skipping done in the constructor.
                if ((_globalPosition - 1) % MAX_DATAPACK_SIZE == 0)
                {
                    _randSeq = new RandomSequence(_key, RANDOM_RANGE);
                }
                buffer[i] = (byte)(buffer[i] ^ _randSeq.Next());
            }
        }

        public void EncryptBuffer(ref byte[] buffer, int size)
        {
            if (size <= 0 || buffer.Length < size)
            {
                return;
            }
            for (int i = 0; i < size; i++)
            {
                _globalPosition++;
                if ((_globalPosition - 1) % MAX_DATAPACK_SIZE == 0)
                {
                    _randSeq = new RandomSequence(_key, RANDOM_RANGE);
                }
                buffer[i] = (byte)(buffer[i] ^ _randSeq.Next());
            }
        }
    }
}
