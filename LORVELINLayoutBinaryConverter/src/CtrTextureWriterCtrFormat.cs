using System;
using LORVELIN.LayoutBinaryConverter.TexConv;

namespace LORVELIN.LayoutBinaryConverter
{
    public partial class CtrTextureWriter
    {
        // The ETC1 modifier tables as (a, b); a texel's index picks +a, +b, -a or -b.
        private static readonly int[,] etc1Tables =
        {
            { 2, 8 }, { 5, 17 }, { 9, 29 }, { 13, 42 }, { 18, 60 }, { 24, 80 }, { 33, 106 }, { 47, 183 }
        };

        /// <summary>
        /// Returns the texture in the CTR layout: 8x8 tiles, left to right then top to bottom, with
        /// the texels of a tile in Z-order. A buffer holds the padded texels row by row, already in
        /// their final byte order, and comes back tiled at the same length. For eETC1 and eETC1A4
        /// the buffer is null and the image is compressed from texImage's layers.
        /// </summary>
        private static byte[] ConvertToCTRFormat(SrcImage texImage, TexelFormat texFormat, byte[] buffer)
        {
            int width = texImage.lyColor.Width;
            int height = texImage.lyColor.Height;
            int width_ = PaddedSize(width);
            int height_ = PaddedSize(height);

            if (buffer != null)
            {
                int bitsPerTexel = buffer.Length * 8 / (width_ * height_);
                // A byte of a 4-bit format holds two texels, so those move two at a time.
                int step = bitsPerTexel == 4 ? 2 : 1;
                byte[] tiled = new byte[buffer.Length];
                for (int y = 0; y < height_; y++)
                {
                    for (int x = 0; x < width_; x += step)
                    {
                        Array.Copy(buffer, (y * width_ + x) * bitsPerTexel / 8, tiled, TiledIndex(x, y, width_) * bitsPerTexel / 8, bitsPerTexel * step / 8);
                    }
                }
                return tiled;
            }

            bool hasAlpha = texFormat == TexelFormat.eETC1A4;
            byte[] output = new byte[width_ * height_ / 16 * (hasAlpha ? 16 : 8)];
            int dst = 0;
            int[] texels = new int[16 * 3];
            for (int tileY = 0; tileY < height_; tileY += 8)
            {
                for (int tileX = 0; tileX < width_; tileX += 8)
                {
                    // Four 4x4 blocks a tile: top-left, top-right, bottom-left, bottom-right.
                    for (int block = 0; block < 4; block++)
                    {
                        ulong alphaWord = 0;
                        for (int n = 0; n < 16; n++)
                        {
                            // Texel n of a block is its column times 4 plus its row.
                            int x = tileX + (block & 1) * 4 + (n >> 2);
                            int y = tileY + (block >> 1) * 4 + (n & 3);
                            ushort r = 0;
                            byte g = 0;
                            byte b = 0;
                            ushort a = 0;
                            if (x < width && y < height)
                            {
                                texImage.lyColor.GetValue(x, y, ref r, ref g, ref b);
                                if (hasAlpha)
                                {
                                    // An A8 layer fills only a and leaves g and b as they are.
                                    texImage.lyAlpha.GetValue(x, y, ref a, ref g, ref b);
                                }
                            }
                            texels[n * 3] = r;
                            texels[n * 3 + 1] = g;
                            texels[n * 3 + 2] = b;
                            alphaWord |= (ulong)(a >> 4) << (4 * n);
                        }

                        if (hasAlpha)
                        {
                            WriteWord(output, dst, alphaWord);
                            dst += 8;
                        }
                        WriteWord(output, dst, EncodeEtc1Block(texels));
                        dst += 8;
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// The smallest power of two that is at least 8 and at least size.
        /// </summary>
        private static int PaddedSize(int size)
        {
            int padded = 8;
            while (padded < size)
            {
                padded = padded << 1;
            }
            return padded;
        }

        /// <summary>
        /// The index of texel (x, y) in the tiled layout: the tile's number times 64, plus the
        /// texel's place in the tile, whose bits from bit 0 up are x0, y0, x1, y1, x2, y2.
        /// </summary>
        private static int TiledIndex(int x, int y, int width_)
        {
            int tile = (y >> 3) * (width_ >> 3) + (x >> 3);
            return tile * 64 + ((x & 1) | ((y & 1) << 1) | ((x & 2) << 1) | ((y & 2) << 2) | ((x & 4) << 2) | ((y & 4) << 3));
        }

        private static void WriteWord(byte[] output, int offset, ulong word)
        {
            for (int i = 0; i < 8; i++)
            {
                output[offset + i] = (byte)(word >> (8 * i));
            }
        }

        /// <summary>
        /// Encodes 16 texels (R, G, B each, texel n = 4 * x + y) as one ETC1 colour word. Both
        /// flips are tried, in individual and, where the deltas fit, differential mode, with each
        /// half's mean colour as its base; the word with the smallest squared error is kept.
        /// </summary>
        private static ulong EncodeEtc1Block(int[] texels)
        {
            ulong bestWord = 0;
            long bestError = long.MaxValue;
            for (int flip = 0; flip < 2; flip++)
            {
                int[,] sums = new int[2, 3];
                for (int n = 0; n < 16; n++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        sums[Etc1Half(n, flip), c] += texels[n * 3 + c];
                    }
                }

                for (int diff = 0; diff < 2; diff++)
                {
                    ulong word = ((ulong)diff << 33) | ((ulong)flip << 32);
                    int[][] colors = { new int[3], new int[3] };
                    bool fits = true;
                    for (int c = 0; c < 3; c++)
                    {
                        int[] quantized = new int[2];
                        for (int half = 0; half < 2; half++)
                        {
                            double mean = sums[half, c] / 8.0;
                            quantized[half] = diff == 0 ? (int)Math.Round(mean / 17.0) : (int)Math.Round(mean * 31.0 / 255.0);
                            colors[half][c] = diff == 0 ? quantized[half] * 17 : (quantized[half] << 3) | (quantized[half] >> 2);
                        }

                        if (diff == 0)
                        {
                            word |= ((ulong)quantized[0] << (60 - 8 * c)) | ((ulong)quantized[1] << (56 - 8 * c));
                        }
                        else
                        {
                            int delta = quantized[1] - quantized[0];
                            fits = fits && delta >= -4 && delta <= 3;
                            word |= ((ulong)quantized[0] << (59 - 8 * c)) | ((ulong)(delta & 7) << (56 - 8 * c));
                        }
                    }

                    if (!fits)
                    {
                        continue;
                    }

                    long error = EncodeEtc1Half(texels, flip, 0, colors[0], ref word) + EncodeEtc1Half(texels, flip, 1, colors[1], ref word);
                    if (error < bestError)
                    {
                        bestError = error;
                        bestWord = word;
                    }
                }
            }
            return bestWord;
        }

        /// <summary>
        /// Half 0 is columns 0-1 when flip is 0 and rows 0-1 when flip is 1.
        /// </summary>
        private static int Etc1Half(int n, int flip)
        {
            return flip == 0 ? n >> 3 : (n & 3) >> 1;
        }

        /// <summary>
        /// Picks the table and the texels' indexes that fit one half best around its base colour,
        /// adds them to word and returns their squared error.
        /// </summary>
        private static long EncodeEtc1Half(int[] texels, int flip, int half, int[] color, ref ulong word)
        {
            long bestError = long.MaxValue;
            ulong bestBits = 0;
            for (int table = 0; table < 8; table++)
            {
                long error = 0;
                ulong bits = (ulong)table << (half == 0 ? 37 : 34);
                for (int n = 0; n < 16; n++)
                {
                    if (Etc1Half(n, flip) != half)
                    {
                        continue;
                    }

                    long texelError = long.MaxValue;
                    int bestIndex = 0;
                    for (int index = 0; index < 4; index++)
                    {
                        // Index (high, low): 00 gives +a, 01 +b, 10 -a, 11 -b.
                        int modifier = index < 2 ? etc1Tables[table, index] : -etc1Tables[table, index - 2];
                        long indexError = 0;
                        for (int c = 0; c < 3; c++)
                        {
                            int d = Math.Clamp(color[c] + modifier, 0, 255) - texels[n * 3 + c];
                            indexError += d * d;
                        }
                        if (indexError < texelError)
                        {
                            texelError = indexError;
                            bestIndex = index;
                        }
                    }
                    error += texelError;
                    bits |= ((ulong)(bestIndex & 1) << n) | ((ulong)(bestIndex >> 1) << (16 + n));
                }

                if (error < bestError)
                {
                    bestError = error;
                    bestBits = bits;
                }
            }
            word |= bestBits;
            return bestError;
        }
    }
}
