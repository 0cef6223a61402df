/*
 * Encodes a byte array as a TSCrunch v1.3 stream by finding the cheapest token sequence.
 * FindOptimalZero first picks the zero-run length that the one-byte ZeroRun token stands for.
 * Compress then gives each position one candidate edge per token size (LZ, RLE, LZ2, zero run or
 * literal), leading to the position just past that token and weighted by TokenCost. Dijkstra over
 * MinHeap walks these forward edges from 0 to the end, and the predecessor chain is read back into
 * tokens. EmitToken then writes a header byte (zero-run length minus one), each token and the 0x20
 * terminator, in the layout TsCrunchDecompressor reads.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.TsCrunch
{
    /// <summary>
    /// Optimal (Dijkstra) TSCrunch v1.3 compressor, working entirely on in-memory byte lists.
    /// </summary>
    internal static class TsCrunchCompressor
    {
        // ---- algorithm constants ----
        private const int LONGESTRLE      = 64;
        private const int LONGESTLONGLZ   = 64;
        private const int LONGESTLZ       = 32;
        private const int LONGESTLITERAL  = 31;
        private const int MINRLE          = 2;
        private const int MINLZ           = 3;
        private const int LZOFFSET        = 256;
        /// <summary>
        /// Long offsets are stored negated in 15 bits and the decoder forces bit 15 back on, so
        /// offsets up to 32767 round-trip: -32767 is 0x8001, whose high byte 0x80 is stored as 0x00
        /// plus the size bit.
        /// </summary>
        private const int LONGLZOFFSET    = 32767; // 2-byte LZ max range
        /// <summary>
        /// With offset 94 the LZ2 token byte is 127 - 94 = 33, the smallest value kept above
        /// TERMINATOR, so LZ2 bytes never collide with literal counts 1..31 or the terminator.
        /// </summary>
        private const int LZ2OFFSET       = 94;    // 1-byte LZ2 max lookback
        private const int LZ2SIZE         = 2;     // LZ2 token is always 2 bytes

        /// <summary>
        /// Bit 7 with bit 0 set marks RLE and bit 7 with bit 0 clear marks LZ; with bit 7 clear the
        /// byte is a literal count (0x01..0x1F), the terminator 0x20, or LZ2 (above 0x20).
        /// </summary>
        private const int RLEMASK     = 0x81;      // 1000 0001
        private const int LZMASK      = 0x80;      // 1000 0000
        private const int LITERALMASK = 0x00;
        private const int LZ2MASK     = 0x00;
        private const int TERMINATOR  = 0x20;
        /// <summary>
        /// Token sizes index the per-position tokens and seen arrays, so no token may cover more
        /// than 256 bytes.
        /// </summary>
        private const int MaxTokenSize = 256;

        // integer cost units
        private const long COST_SCALE        = 20316160L;
        private const long C_RLE_BASE        = 4063360L;
        private const long C_LZ_LONG         = 6094986L;
        private const long C_LZ_SHORT        = 4063366L;
        private const long C_LZ2             = 2031748L;
        private const long C_LITERAL         = 2031616L;
        private const long COST_INFINITY     = 0x1FFFFFFFFFFFFFFFL;

        /// <summary>
        /// One candidate encoding step; which fields matter depends on Type, and Size is always the
        /// number of input bytes it covers.
        /// </summary>
        private struct Token
        {
            public TokenType Type;
            public int Pos;       // for literal/rle: start index; LZ: match position; ZeroRun/LZ2: unused
            public int Size;      // literal count, rle length, or LZ match length (2 for LZ2)
            public int Offset;    // backtrack offset (match or LZ2)
            public byte RleByte;  // value of repeated byte (for RLE token)
        }

        private enum TokenType
        {
            Literal  = 0,
            Rle      = 1,
            Lz       = 2,
            Lz2      = 3,
            ZeroRun  = 4,
        }

        /// <summary>
        /// Edge stored in the list of its start position; Dest is the position just past the
        /// token's bytes.
        /// </summary>
        private struct Edge
        {
            public int Dest;
            public long Cost;
            public Token Token;
        }

        public static byte[] Compress(byte[] src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            int n = src.Length;
            // Empty input yields an empty array, and the decompressor also maps empty data to
            // empty output.
            if (n == 0) return Array.Empty<byte>();

            // Chosen before the graph is built because ZeroRun edges use exactly this length.
            int load = FindOptimalZero(src, n);

            // Build forward adjacency graph
            var edges = new List<Edge>[n + 1];
            for (int i = 0; i <= n; i++) edges[i] = new List<Edge>();

            // Reset at each position, so a position keeps at most one token per size; a later
            // assignment of the same size replaces an earlier one, so LZ2 replaces a 2-byte RLE
            // and the zero run replaces any token of its length.
            var tokens = new Token[MaxTokenSize + 1];
            var seen = new bool[MaxTokenSize + 1];

            for (int pos = 0; pos < n; pos++)
            {
                Array.Clear(seen, 0, seen.Length);
                int maxLen = 0;

                // --- RLE ---
                int rleRun = RleLength(src, n, pos);
                int longestRle = Math.Min(rleRun, LONGESTRLE);
                // LZ: skipped for long runs
                Token lzBest;
                int longestLzUsed;
                // LZ is searched only for matches longer than the RLE run, and not at all once the
                // run reaches 63 bytes; the Size 1 placeholder then fails the loop below.
                if (longestRle < (LONGESTRLE - 1))
                {
                    longestLzUsed = Math.Max(longestRle + 1, MINLZ);
                    lzBest = LzBest(src, n, pos, longestLzUsed);
                }
                else
                {
                    lzBest = new Token { Type = TokenType.Lz, Pos = pos, Size = 1, Offset = 0 };
                }

                // Add LZ tokens from longest downward, while they are longer than the RLE run
                while (lzBest.Size >= MINLZ && lzBest.Size > longestRle)
                {
                    var t = lzBest;
                    tokens[t.Size] = t;
                    seen[t.Size] = true;
                    if (t.Size > maxLen) maxLen = t.Size;
                    lzBest.Size--;
                }

                // RLE token — use the longest RLE run (≥2 required for a valid RLE token)
                if (rleRun > LONGESTRLE)
                {
                    // Long run: use max representable RLE token (64)
                    var r = new Token { Type = TokenType.Rle, Pos = pos, Size = LONGESTRLE, RleByte = src[pos] };
                    tokens[r.Size] = r;
                    seen[r.Size] = true;
                    if (r.Size > maxLen) maxLen = r.Size;
                }
                else
                {
                    // Try RLE from longest run down to MINRLE
                    for (int rleLen = rleRun; rleLen >= MINRLE; rleLen--)
                    {
                        var r = new Token { Type = TokenType.Rle, Pos = pos, Size = rleLen, RleByte = src[pos] };
                        tokens[r.Size] = r;
                        seen[r.Size] = true;
                        if (r.Size > maxLen) maxLen = r.Size;
                    }
                }

                // LZ2 token: exactly 2 bytes; valid when a 2-byte match exists within LZ2OFFSET bytes
                int lz2Off = Lz2Offset(src, n, pos);
                if (lz2Off > 0)
                {
                    var t2 = new Token { Type = TokenType.Lz2, Pos = pos, Size = LZ2SIZE, Offset = lz2Off };
                    tokens[t2.Size] = t2;
                    seen[t2.Size] = true;
                    if (t2.Size > maxLen) maxLen = t2.Size;
                }

                // Optimal-zero run token: exactly 'load' zero bytes.
                if (ZeroRunAt(src, n, pos, load) && load <= 256)
                {
                    var ztok = new Token { Type = TokenType.ZeroRun, Pos = pos, Size = load };
                    tokens[ztok.Size] = ztok;
                    seen[ztok.Size] = true;
                    if (ztok.Size > maxLen) maxLen = ztok.Size;
                }

                // Literal tokens of all lengths (fill gaps)
                int maxLit = Math.Min(LONGESTLITERAL, n - pos);
                for (int sz = 1; sz <= maxLit; sz++)
                {
                    if (!seen[sz]) { tokens[sz] = new Token { Type = TokenType.Literal, Pos = pos, Size = sz }; seen[sz] = true; if (sz > maxLen) maxLen = sz; }
                }

                // Record edges for every token size we have at this position
                for (int sz = 1; sz <= maxLen; sz++)
                {
                    if (!seen[sz] || sz <= 0 || pos + sz > n) continue;
                    var tok = tokens[sz];
                    edges[pos].Add(new Edge { Dest = pos + sz, Token = tok, Cost = TokenCost(in tok) });
                }
            }

            // Dijkstra forward from node 0
            int N = n;
            var dist   = new long[N + 1];
            var pred   = new int[N + 1];
            var predTok = new Token[N + 1];
            for (int i = 0; i <= N; i++) { dist[i] = COST_INFINITY; pred[i] = -1; }
            dist[0] = 0;

            var heap = new MinHeap(N + 1);
            heap.Push(0, 0L);

            while (heap.Pop(out int u, out long du))
            {
                if (du != dist[u]) continue;
                if (u == N) break;

                foreach (var edge in edges[u])
                {
                    int v  = edge.Dest;
                    long nd = dist[u] + edge.Cost;
                    if (nd < dist[v])
                    {
                        dist[v]    = nd;
                        pred[v]    = u;
                        predTok[v] = edge.Token;
                        heap.Push(v, nd);
                    }
                }
            }

            if (pred[N] < 0) throw new InvalidOperationException("TSCrunch: no encoding path found");

            // Reconstruct token sequence
            int tokenCount = 0;
            for (int cur = N; cur > 0; cur = pred[cur]) tokenCount++;

            var seq = new Token[tokenCount];
            int si = tokenCount - 1;
            for (int cur = N; cur > 0; cur = pred[cur]) seq[si--] = predTok[cur];

            // Emit header + tokens
            var buf = new List<byte>(n / 2 + 8);
            // Storing load - 1 lets a zero-run length of 256 fit in one byte; the decoder adds 1
            // back.
            buf.Add((byte)(load - 1));

            foreach (var tok in seq) EmitToken(buf, src, in tok);
            buf.Add(TERMINATOR);

            return buf.ToArray();
        }

        /// <summary>
        /// Counts the zero runs in the source and returns the run length best suited
        /// to the one-byte zero-run token.
        /// </summary>
        private static int FindOptimalZero(byte[] src, int len)
        {
            // Runs are measured up to 256 zeros, and only lengths 2..256 are counted; with no such
            // run the result stays LONGESTRLE.
            var runs = new int[256 + 1];
            var runIndex = new int[256 + 1];
            for (int i = 0; i <= 256; i++) runIndex[i] = -1;

            int x = 0, nextIndex = 0;
            while (x < len - 1)
            {
                if (src[x] == 0)
                {
                    int count = x + 1;
                    while (count < len && src[count] == 0 && (count - x) < 256) count++;
                    int run = count - x;
                    if (run >= 2 && run <= 256)
                    {
                        // runIndex records the order in which each run length first appears, and
                        // is used only to break score ties toward the earliest.
                        if (runIndex[run] < 0) runIndex[run] = nextIndex++;
                        runs[run]++;
                    }
                    x = count; // skip past this run
                }
                else x++;
            }

            int load = LONGESTRLE;
            double maxCost = 0;
            int maxIndex = Int32.MaxValue;
            for (int i = 2; i <= LONGESTRLE * 4; i++)  // scan up to 256
            {
                if (runs[i] > 0)
                {
                    // Length times count to the power 1.1 lets frequent short runs outweigh rare
                    // long ones: ten 4-zero runs score about 4 × 12.59 = 50.4, against 32 for one
                    // 32-zero run.
                    double cost = i * Math.Pow(runs[i], 1.1);
                    if (cost > maxCost || (cost == maxCost && runIndex[i] >= 0 && runIndex[i] < maxIndex))
                    {
                        maxCost  = cost;
                        load     = i;
                        maxIndex = runIndex[i];
                    }
                }
            }
            return load;
        }

        /// <summary>
        /// Counting starts at pos itself, so the result is at least 1 and at most LONGESTRLE + 1.
        /// </summary>
        private static int RleLength(byte[] src, int len, int pos)
        {
            int v = 0;
            while (pos + v < len && v < (LONGESTRLE + 1) && src[pos + v] == src[pos]) v++;
            return v;
        }

        // Returns the backtrack offset for a 2-byte LZ2 match at pos, or -1 if none.
        private static int Lz2Offset(byte[] src, int len, int pos)
        {
            // The nearest earlier pair wins; it may start at pos - 1 and overlap pos (offset 1),
            // which decodes because CopyMatch copies byte by byte.
            if (pos + LZ2SIZE >= len) return -1;
            int start = pos - LZ2OFFSET;
            if (start < 0) start = 0;
            for (int j = pos - 1; j >= start; j--)
            {
                if (src[j] == src[pos] && src[j + 1] == src[pos + 1])
                    return pos - j;
            }
            return -1;
        }

        /// <summary>
        /// Scans start positions from pos - 1 back to pos - 32767, nearest first, using only those
        /// that match at least minlz bytes and extending each to at most 64; with no match Size
        /// stays 0 and Offset is 1.
        /// </summary>
        private static Token LzBest(byte[] src, int len, int pos, int minlz)
        {
            var best = new Token { Type = TokenType.Lz, Pos = pos, Size = 0, Offset = 0 };
            if (len - pos < minlz) return best;

            int prev = pos - 1;
            int max = 0;
            int minOffset = pos - LONGLZOFFSET;
            if (minOffset < 0) minOffset = 0;

            for (int j = pos - 1; j >= minOffset; j--)
            {
                if (!MemEq(src, j, pos, minlz)) continue;
                int k = minlz;
                while (pos + k < len && k < LONGESTLONGLZ && src[j + k] == src[pos + k]) k++;

                // A longer match replaces the best when it uses a short offset, when the best
                // already needs the long form, or when it exceeds 32 bytes and must be long
                // anyway; otherwise a farther match needing the long form must be at least two
                // bytes longer.
                if ((k > max && (pos - j < LZOFFSET || pos - prev >= LZOFFSET || k > LONGESTLZ))
                    || k > max + 1)
                {
                    prev = j;
                    max = k;
                }
            }

            best.Size   = max;
            best.Offset = pos - prev;
            return best;
        }

        private static bool MemEq(byte[] src, int a, int b, int count)
        {
            for (int i = 0; i < count; i++) if (src[a + i] != src[b + i]) return false;
            return true;
        }

        private static bool ZeroRunAt(byte[] src, int len, int pos, int run)
        {
            if (run <= 0) return false;
            if (pos + run >= len) return false;
            for (int i = 0; i < run; i++) if (src[pos + i] != 0) return false;
            return true;
        }

        private static bool LzIsLong(in Token t)
            => t.Offset >= LZOFFSET || t.Size > LONGESTLZ;

        // Integer cost of a token; the path with the lowest total cost is emitted.
        private static long  TokenCost(in Token t)
        {
            // Each cost falls by the token size, so among tokens with equal base cost the longer
            // one is cheaper; literal cost grows with size + 1, the bytes EmitToken writes for it,
            // and the zero run costs a flat C_LITERAL.
            long size = t.Size;
            switch (t.Type)
            {
                case TokenType.Lz:
                    return (LzIsLong(in t) ? C_LZ_LONG : C_LZ_SHORT) - size;
                case TokenType.Rle:
                    return C_RLE_BASE - size;
                case TokenType.ZeroRun:
                    return C_LITERAL;
                case TokenType.Lz2:
                    return C_LZ2 - size;
                case TokenType.Literal:
                    return C_LITERAL * (size + 1) + 130 - size;
                default:
                    return COST_SCALE;
            }
        }

        // Emit the TSCrunch v1.3 wire format.
        // Literal token byte: 000|xxxxx where xxxxx=count(1..31)
        // Literal data: <xxxxx> bytes follow immediately (no count byte).
        // RLE:    RLEMASK|((N-1)<<1) + byte. N=1 never emitted.
        // ZeroRun: RLEMASK alone (size field 0 = a run of 'load' zeros).
        // LZ2:    0|(127-offset), no size field, exactly 2 bytes total.
        // LZ long:  LZMASK|((size-1)>>1)<<2, then -offset as 16-bit LE, bit 7 of the high byte = (size-1)&1.
        // LZ short: LZMASK|((size-1)<<2)|2 + offset (1 byte).
        private static void EmitToken(List<byte> buf, byte[] src, in Token t)
        {
            switch (t.Type)
            {
                case TokenType.Literal:
                    buf.Add((byte)(LITERALMASK | (t.Size & LONGESTLITERAL)));
                    for (int i = 0; i < t.Size; i++) buf.Add(src[t.Pos + i]);
                    break;

                case TokenType.Rle:
                    // A 5-byte run gives 0x81 | 4 << 1 = 0x89, then the byte; the decoder reads
                    // size field 4 and adds 1.
                    buf.Add((byte)(RLEMASK | (((t.Size - 1) << 1) & 0x7F)));
                    buf.Add(t.RleByte);
                    break;

                case TokenType.ZeroRun:
                    // Single byte: RLE mask, size field = 0 → run of 'load' zeros
                    buf.Add(RLEMASK);
                    break;

                case TokenType.Lz2:
                    // Single byte: LZ2MASK | (127 - offset), always 2-byte total
                    buf.Add((byte)(LZ2MASK | ((127 - t.Offset) & 0x7F)));
                    break;

                case TokenType.Lz:
                    if (LzIsLong(in t))
                    {
                        // Size 6 at offset 300: the first byte is 0x80 | 2 << 2 = 0x88, and -300
                        // is 0xFED4, so 0xD4 follows, then 0x7E | 0x80 (the size's low bit) =
                        // 0xFE.
                        int off = (0 - t.Offset) & 0xFFFF;
                        buf.Add((byte)(LZMASK | ((((t.Size - 1) >> 1) << 2) & 0x7F)));
                        buf.Add((byte)(off & 0xFF));
                        buf.Add((byte)(((off >> 8) & 0x7F) | (((t.Size - 1) & 1) << 7)));
                    }
                    else
                    {
                        // Size 5 at offset 10 gives 0x80 | 4 << 2 | 2 = 0x92, then 0x0A; the set
                        // bit 1 makes the decoder's size class odd, meaning the short form.
                        buf.Add((byte)(LZMASK | ((((t.Size - 1) << 2) & 0x7F) | 2)));
                        buf.Add((byte)(t.Offset & 0xFF));
                    }
                    break;
            }
        }

        // -----------------------------------------------------------------------
        // Min-heap priority queue (long weights)
        // -----------------------------------------------------------------------
        private sealed class MinHeap
        {
            /// <summary>
            /// Array-backed binary heap ordered by _dist; a vertex can be pushed several times, and
            /// the caller skips stale copies.
            /// </summary>
            private int[]  _vertex;
            private long[] _dist;
            private int _size;

            public MinHeap(int cap)
            {
                cap = cap > 0 ? cap : 16;
                _vertex = new int[cap];
                _dist   = new long[cap];
            }

            public void Push(int vertex, long dist)
            {
                // The arrays double when full, because the lazy pushes can exceed the starting
                // capacity.
                if (_size >= _vertex.Length)
                {
                    Array.Resize(ref _vertex, _vertex.Length * 2);
                    Array.Resize(ref _dist,   _dist.Length   * 2);
                }
                int i = _size++;
                _vertex[i] = vertex;
                _dist[i]   = dist;
                while (i > 0)
                {
                    int p = (i - 1) / 2;
                    if (_dist[p] <= _dist[i]) break;
                    Swap(p, i);
                    i = p;
                }
            }

            public bool Pop(out int vertex, out long dist)
            {
                if (_size == 0) { vertex = 0; dist = 0; return false; }
                vertex = _vertex[0];
                dist   = _dist[0];
                _size--;
                if (_size > 0)
                {
                    // The last entry moves to the root and sinks past its smaller child until both
                    // children are no smaller.
                    _vertex[0] = _vertex[_size];
                    _dist[0]   = _dist[_size];
                    int i = 0;
                    while (true)
                    {
                        int l = 2 * i + 1, r = 2 * i + 2, m = i;
                        if (l < _size && _dist[l] < _dist[m]) m = l;
                        if (r < _size && _dist[r] < _dist[m]) m = r;
                        if (m == i) break;
                        Swap(i, m);
                        i = m;
                    }
                }
                return true;
            }

            private void Swap(int a, int b)
            {
                int tv = _vertex[a]; long td = _dist[a];
                _vertex[a] = _vertex[b]; _dist[a] = _dist[b];
                _vertex[b] = tv;         _dist[b] = td;
            }
        }
    }
}
