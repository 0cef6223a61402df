using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// Forward byte input over a bounded byte window.
    /// </summary>
    internal sealed class ForwardInput
    {
        /// <summary>
        /// Reads cover [start, end); reading at end throws.
        /// </summary>
        public ForwardInput(byte[] buf, int start, int end)
        {
            _buf = buf;
            _pos = start;
            _end = end;
        }

        public bool Eof => _pos >= _end;

        public int Offset => _pos;

        /// <summary>Bytes left until the window end.</summary>
        public int Available => _end - _pos;

        public byte ReadByte()
        {
            if (_pos >= _end)
                throw new InvalidDataException("ancient: read past end of input.");
            return _buf[_pos++];
        }

        private readonly byte[] _buf;
        private readonly int _end;
        private int _pos;
    }

    /// <summary>
    /// MSB-first bit reader pulling from one <see cref="ForwardInput"/>: each bit is taken
    /// straight from its stream byte, with no preload.
    /// </summary>
    internal sealed class MsbBitReader
    {
        public MsbBitReader(ForwardInput input) => _in = input;

        /// <summary>
        /// Count 0 returns 0 without consuming input.
        /// </summary>
        public uint ReadBits(int count)
        {
            if (count > 32)
                throw new InvalidDataException("ancient: bad bit count.");
            uint result = 0;
            while (count > 0)
            {
                // A new byte is fetched only when the current one is used up, so no byte is read
                // ahead.
                if (_bufLength == 0)
                {
                    _bufContent = _in.ReadByte();
                    _bufLength = 8;
                }
                int n = Math.Min(count, _bufLength);
                _bufLength -= n;
                // Takes the top n unread bits of the current byte: from 0xB4, ReadBits(3) gives 5
                // (101) and leaves 10100.
                result = (result << n) | ((_bufContent >> _bufLength) & ((1u << n) - 1));
                count -= n;
            }
            return result;
        }

        public uint ReadBit() => ReadBits(1);

        private readonly ForwardInput _in;
        private uint _bufContent;
        private int _bufLength;
    }

    /// <summary>
    /// Forward byte output over a bounded window; back-references land inside the
    /// already-written part of the window, and <see cref="Offset"/> gives the number of
    /// bytes produced. Writing past the window end is an error.
    /// </summary>
    internal sealed class ForwardOutput
    {
        public ForwardOutput(byte[] buf, int start, int end)
        {
            _buf = buf;
            _start = start;
            _pos = start;
            _end = end;
        }

        public bool Eof => _pos >= _end;

        /// <summary>Bytes produced so far.</summary>
        public int Offset => _pos - _start;

        public void WriteByte(byte value)
        {
            if (_pos >= _end)
                throw new InvalidDataException("ancient: output overflow.");
            _buf[_pos++] = value;
        }

        /// <summary>
        /// Copies <paramref name="count"/> bytes from <paramref name="distance"/> behind the
        /// write position; returns the last byte written.
        /// The copy always moves forward one byte at a time, so overlapping (RLE-style)
        /// references — distance smaller than count, and distance 1 — replicate correctly.
        /// </summary>
        public byte Copy(int distance, int count)
        {
            // The distance must be at least 1 and at most the number of bytes produced since the
            // window start.
            if (distance <= 0 || _start + distance > _pos)
                throw new InvalidDataException("ancient: bad copy distance.");
            byte last = 0;
            for (int i = 0; i < count; i++)
            {
                if (_pos >= _end)
                    throw new InvalidDataException("ancient: output overflow in copy.");
                // Byte-at-a-time forward copy: with "A" written, distance 1 and count 4 give
                // "AAAAA".
                last = _buf[_pos] = _buf[_pos - distance];
                _pos++;
            }
            return last;
        }

        private readonly byte[] _buf;
        private readonly int _start;
        private readonly int _end;
        private int _pos;
    }

    /// <summary>
    /// Sparse binary Huffman decoder. A tree is built incrementally by inserting codes one at
    /// a time (<see cref="Insert"/>), then bits drive a root-to-leaf descent
    /// (<see cref="Decode"/>): starting at node 0, each bit selects the right child when it is
    /// 1 and the left child when it is 0, until a node without children is reached; that
    /// node's value is the decoded symbol.
    /// </summary>
    internal sealed class HuffmanDecoder
    {
        public HuffmanDecoder(params (int Length, int Code, int Value)[] codes)
        {
            foreach (var (length, code, value) in codes)
                Insert(length, code, value);
        }

        /// <summary>
        /// Adds one code: walk (creating nodes) in descending bit order — left edge for a 0 bit,
        /// right edge for a 1 bit — and store <paramref name="value"/> on the node reached after
        /// consuming all <paramref name="length"/> bits. Node 0 is the root.
        /// </summary>
        public void Insert(int length, int code, int value)
        {
            int index = 0;
            // newIndex is where the next new node goes; once the walk reaches it, every remaining
            // level is built as a fresh chain.
            int newIndex = _table.Count;
            // The loop makes length+1 steps: one per code bit, plus the final step onto the leaf.
            for (int bit = length; bit >= 0; bit--)
            {
                int b = bit != 0 && ((code >> (bit - 1)) & 1) != 0 ? 1 : 0;
                if (index != newIndex)
                {
                    // Node is a class, so setting Left or Right here updates the stored node.
                    var node = _table[index];
                    // Rejects a code that ends on an existing node (a duplicate, or a prefix of a
                    // longer code) or that passes through a leaf (a shorter code is its prefix).
                    if (bit == 0 || (node.Left == 0 && node.Right == 0))
                        throw new InvalidDataException("ancient: malformed Huffman code.");
                    if (b != 0)
                    {
                        if (node.Right == 0) { node.Right = newIndex; index = newIndex; }
                        else index = node.Right;
                    }
                    else
                    {
                        if (node.Left == 0) { node.Left = newIndex; index = newIndex; }
                        else index = node.Left;
                    }
                }
                else
                {
                    // A new inner node links to the node appended next (newIndex+1); the bit-0
                    // node has no children and holds the value.
                    _table.Add(new Node(bit != 0 && b == 0 ? newIndex + 1 : 0,
                                        bit != 0 && b != 0 ? newIndex + 1 : 0,
                                        bit != 0 ? 0 : value));
                    newIndex++;
                    index++;
                }
            }
        }

        /// <summary>
        /// Root-to-leaf descent: one bit per level, 0 → left child and 1 → right child, until a
        /// leaf (a node with neither child) is reached; returns that leaf's value.
        /// </summary>
        public int Decode(Func<uint> readBit)
        {
            if (_table.Count == 0)
                throw new InvalidDataException("ancient: empty Huffman table.");
            int n = 0;
            // Child index 0 means "none"; this works because node 0 is the root and never a child.
            // A length-0 code makes the root a leaf, decoded without reading bits.
            while (_table[n].Left != 0 || _table[n].Right != 0)
            {
                n = readBit() != 0 ? _table[n].Right : _table[n].Left;
                if (n == 0)
                    throw new InvalidDataException("ancient: bad Huffman path.");
            }
            return _table[n].Value;
        }

        private sealed class Node
        {
            public int Left, Right, Value;

            public Node(int l, int r, int v)
            {
                Left = l;
                Right = r;
                Value = v;
            }
        }

        private readonly List<Node> _table = new();
    }

    /// <summary>
    /// Variable-length-code table driver: every spec element is a bit length. A negative
    /// element starts a new group with base value 0; each following positive element gets
    /// the running base, which grows by the range of the previous entry. Decoding entry i
    /// yields its base value plus the next bitLength[i] bits.
    /// </summary>
    internal sealed class VlcDecoder
    {
        public VlcDecoder(params int[] specs)
        {
            _bitLengths = new int[specs.Length];
            _offsets = new int[specs.Length];
            int offset = 0;
            for (int i = 0; i < specs.Length; i++)
            {
                var element = specs[i];
                if (element < 0)
                {
                    _bitLengths[i] = -element;
                    _offsets[i] = 0;
                    // Specs {-2,3,4} give entry 0: 2 bits, base 0 (0–3); entry 1: 3 bits, base 4
                    // (4–11); entry 2: 4 bits, base 12 (12–27).
                    offset = 1 << -element;
                }
                else
                {
                    _bitLengths[i] = element;
                    _offsets[i] = offset;
                    offset += 1 << element;
                }
            }
        }

        /// <summary>
        /// Decodes a value for spec entry <paramref name="baseIndex"/>:
        /// offset[index] + ReadBits(bitLength[index]).
        /// </summary>
        public uint Decode(Func<int, uint> readBits, int baseIndex)
        {
            if (baseIndex < 0 || baseIndex >= _bitLengths.Length)
                throw new InvalidDataException("ancient: VLC base out of range.");
            return (uint)_offsets[baseIndex] + readBits(_bitLengths[baseIndex]);
        }

        private readonly int[] _bitLengths;
        private readonly int[] _offsets;
    }
}
