using System;


namespace Selmetra.Thermography.IRAccess.Utilities
{
    /// <summary>
    /// Encoding side of <see cref="DecodeStaticTree"/>: the same static Huffman codes, indexed by
    /// symbol. Entry s holds (code length &lt;&lt; 8) | code, MSB first; 0 means s has no code of
    /// its own and goes out behind the escape code (the code of symbol 128).
    /// </summary>
    public class EncodeStaticTree
    {
        private readonly ushort[] _tree;

        /// <summary>
        /// Builds the table by inverting the decode table, length by length.
        /// </summary>
        public EncodeStaticTree()
        {
            _tree = new ushort[0x100];
            using (DecodeStaticTree decodeTree = new DecodeStaticTree())
            {
                int[,] table = decodeTree.GetTree();
                for (int length = 0; length < table.GetLength(0); ++length)
                    for (int code = 0; code < table.GetLength(1); ++code)
                        if (table[length, code] != int.MaxValue)
                            _tree[table[length, code]] = (ushort)((length << 8) | code);
            }
        }

        /// <summary>
        /// The code table, one entry per byte value, as <see cref="SpHuffEncoder.EncodeData"/> takes it.
        /// </summary>
        public ushort[] GetTree()
        {
            return _tree;
        }
    }
}
