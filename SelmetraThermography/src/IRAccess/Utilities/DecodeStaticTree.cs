/*
 * Builds a fixed Huffman lookup indexed first by code length and then by the code's bit value,
 * holding the decoded byte or int.MaxValue for an unused slot, with codes from 3 to 9 bits long.
 * The array is pinned for the object's lifetime and unpinned in Dispose.
 */
using System;
using System.Runtime.InteropServices;


namespace Selmetra.Thermography.IRAccess.Utilities
{
    public class DecodeStaticTree : IDisposable
    {
        private readonly int[,] _tree;
        private GCHandle h;

        public DecodeStaticTree()
        {
            _tree = new int[10, 0x100];
            h = GCHandle.Alloc(_tree, GCHandleType.Pinned);
            for (int i = 0; i < 10; ++i)
                for (int j = 0; j < 256; ++j)
                    _tree[i, j] = int.MaxValue;

            _tree[3, 6] = 0;
            _tree[3, 7] = 1;
            _tree[3, 4] = 255;
            _tree[4, 3] = 2;
            _tree[4, 1] = 3;
            _tree[4, 5] = 4;
            _tree[4, 11] = 5;
            _tree[4, 2] = 254;
            _tree[4, 6] = 253;
            _tree[4, 4] = 252;
            _tree[5, 15] = 6;
            _tree[5, 0] = 251;
            _tree[5, 20] = 250;
            _tree[6, 3] = 7;
            _tree[6, 43] = 8;
            // 128 is never output as a byte: SpHuffDecoder treats it as an escape and takes the
            // next 8 bits as a literal.
            _tree[6, 42] = 128;
            _tree[6, 28] = 249;
            _tree[7, 59] = 9;
            _tree[7, 4] = 248;
            _tree[7, 58] = 247;
            _tree[9, 21] = 11;
            _tree[8, 11] = 10;
            _tree[9, 20] = 246;
        }

        public int GetValue(int length, int value)
        {
            return _tree[length, value];
        }

        public int[,] GetTree()
        {
            return _tree;
        }

        public void Dispose()
        {
            h.Free();
        }
    }
}
