/*
 * Checks the CTR texture writer from the outside. Each test builds a SrcImage through MakeImage
 * from a function of (x, y), such as Gradient or Blocks, converts it with
 * ConvertSrcImageToCtrFormat and compares the bytes with values worked out here independently.
 * Uncompressed formats are checked through TexelBytes at hand-computed Z-order indexes inside the
 * 8x8 tiles. ETC1 output is checked through DecodeEtc1, a separate decoder of the colour word,
 * within a tolerance. Other tests cover 4-bit packing, a missing alpha layer, degamma, joining
 * several images and refused formats.
 */
using System;
using System.Linq;
using LORVELIN.LayoutBinaryConverter.TexConv;
using Xunit;

namespace LORVELIN.LayoutBinaryConverter.Tests
{
    public class CtrTextureWriterTests
    {
        /// <summary>
        /// Fills a colour layer and, unless withAlpha is false, an alpha layer of the given size
        /// from texel. Without an alpha layer, lyAlpha stays null and the null-conditional call
        /// skips the alpha write.
        /// </summary>
        static SrcImage MakeImage(int width, int height, Func<int, int, (int r, int g, int b, int a)> texel, bool withAlpha = true)
        {
            SrcImage image = new SrcImage();
            image.lyColor = new Layer(LayerType.COLOR_RGB24, width, height);
            image.lyAlpha = withAlpha ? new Layer(LayerType.ALPHA_A8, width, height) : null;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var (r, g, b, a) = texel(x, y);
                    image.lyColor.SetValue(x, y, (ushort)r, (byte)g, (byte)b);
                    image.lyAlpha?.SetValue(x, y, (ushort)a, 0, 0);
                }
            }
            return image;
        }

        /// <summary>
        /// Gives every texel of a 10x6 image different channel values that stay within a byte, so a
        /// texel written to the wrong place shows up. At (9, 5), red reaches 166, green falls to
        /// 91, blue reaches 209 and alpha falls to 121.
        /// </summary>
        static (int, int, int, int) Gradient(int x, int y)
        {
            return (16 * x + 3 * y + 7, 200 - 20 * y - x, 12 * x + 20 * y + 1, 255 - 11 * x - 7 * y);
        }

        static byte[] LittleEndian(int value)
        {
            return new[] { (byte)value, (byte)(value >> 8) };
        }

        /// <summary>
        /// Gives the bytes one texel should take in each format, lowest address first. The 16-bit
        /// formats are built as one value and split by LittleEndian, and the default case is the
        /// four-byte eRGBA8 order a, b, g, r. For eL8 and eLA4 the luminance is the red value, and
        /// eLA4 keeps the high nibbles of red and alpha.
        /// </summary>
        static byte[] TexelBytes(TexelFormat format, int r, int g, int b, int a)
        {
            switch (format)
            {
            case TexelFormat.eL8: return new[] { (byte)r };
            case TexelFormat.eLA4: return new[] { (byte)((r & 0xF0) | (a >> 4)) };
            case TexelFormat.eLA8: return new[] { (byte)a, (byte)r };
            case TexelFormat.eRGB565: return LittleEndian((r >> 3) << 11 | (g >> 2) << 5 | b >> 3);
            case TexelFormat.eRGB888: return new[] { (byte)b, (byte)g, (byte)r };
            case TexelFormat.eRGB5A1: return LittleEndian((r >> 3) << 11 | (g >> 3) << 6 | (b >> 3) << 1 | a >> 7);
            case TexelFormat.eRGBA4: return LittleEndian((r >> 4) << 12 | (g >> 4) << 8 | (b >> 4) << 4 | a >> 4);
            default: return new[] { (byte)a, (byte)b, (byte)g, (byte)r };
            }
        }

        [Theory]
        [InlineData(TexelFormat.eL8, 1)]
        [InlineData(TexelFormat.eLA4, 1)]
        [InlineData(TexelFormat.eLA8, 2)]
        [InlineData(TexelFormat.eRGB565, 2)]
        [InlineData(TexelFormat.eRGB888, 3)]
        [InlineData(TexelFormat.eRGB5A1, 2)]
        [InlineData(TexelFormat.eRGBA4, 2)]
        [InlineData(TexelFormat.eRGBA8, 4)]
        public void ConvertSrcImageToCtrFormatTilesPaddedTexelsInZOrder(TexelFormat format, int bytesPerTexel)
        {
            byte[] image = CtrTextureWriter.ConvertSrcImageToCtrFormat(MakeImage(10, 6, Gradient), format, true, false).image;

            // 10x6 pads to 16x8, which is two tiles of 64 texels, so the output holds 128 texels.
            Assert.Equal(16 * 8 * bytesPerTexel, image.Length);
            // (x, y) and its index in the tiled layout: tile 1 starts at texel (8, 0).
            foreach (var (x, y, index) in new[] { (0, 0, 0), (1, 1, 3), (2, 0, 4), (0, 2, 8), (8, 0, 64), (9, 5, 99) })
            {
                // For example, (9, 5) lies in tile 1, so it starts at 64, then adds 1 for x bit 0,
                // 2 for y bit 0 and 32 for y bit 2, which gives 99.
                var (r, g, b, a) = Gradient(x, y);
                Assert.Equal(TexelBytes(format, r, g, b, a), image.Skip(index * bytesPerTexel).Take(bytesPerTexel));
            }
            // Padding: (10, 0) is index 68, (0, 6) is 40, (15, 7) is 127.
            foreach (int index in new[] { 68, 40, 127 })
            {
                Assert.All(image.Skip(index * bytesPerTexel).Take(bytesPerTexel), value => Assert.Equal(0, value));
            }
        }

        [Fact]
        public void FourBitFormatsPackPairsAndPutAnOddLastTexelInTheLowNibble()
        {
            // The red values run from 0x10 to 0x50, so the high nibble of each texel is its x plus
            // 1.
            SrcImage source = MakeImage(5, 1, (x, y) => (0x10 * (x + 1), 0, 0, 0));

            byte[] image = CtrTextureWriter.ConvertSrcImageToCtrFormat(source, TexelFormat.eL4, false, false).image;

            // 5x1 pads to 8x8, which is 64 texels of 4 bits, or 32 bytes.
            Assert.Equal(32, image.Length);
            // Texels 0 and 1 share byte 0, with the first in the low nibble. (2, 0) and (3, 0)
            // have tiled indexes 4 and 5, so they share byte 2. (4, 0) has index 16, so it lands
            // in byte 8, whose high nibble holds the zero padding texel (5, 0).
            Assert.Equal(0x21, image[0]);
            Assert.Equal(0x43, image[2]);
            Assert.Equal(0x05, image[8]);
            // Only the three bytes holding source texels are non-zero.
            Assert.Equal(3, image.Count(value => value != 0));
        }

        [Fact]
        public void AlphaFormatsWithoutAnAlphaLayerTakeTheRedByte()
        {
            SrcImage source = MakeImage(10, 6, Gradient, withAlpha: false);

            byte[] image = CtrTextureWriter.ConvertSrcImageToCtrFormat(source, TexelFormat.eA8, false, false).image;

            // As in the tiling test, (1, 1) is index 3 and (9, 5) is index 99.
            Assert.Equal(Gradient(1, 1).Item1, image[3]);
            Assert.Equal(Gradient(9, 5).Item1, image[99]);
        }

        [Fact]
        public void DegammaRaisesLuminanceToThePowerOf2Point2()
        {
            SrcImage source = MakeImage(1, 1, (x, y) => (128, 0, 0, 0));

            // (128/255)^2.2 × 255 is about 55.98, and the expected byte is 55. With degamma off,
            // the red value passes through as 128.
            Assert.Equal(55, CtrTextureWriter.ConvertSrcImageToCtrFormat(source, TexelFormat.eL8, false, true).image[0]);
            Assert.Equal(128, CtrTextureWriter.ConvertSrcImageToCtrFormat(source, TexelFormat.eL8, false, false).image[0]);
        }

        [Fact]
        public void ConvertSrcImageToCTRFormatArrayJoinsTheImagesInOrder()
        {
            SrcImage first = MakeImage(10, 6, Gradient);
            // 20x3 pads to 32x8, so the second image adds 256 texels, or 1024 bytes of eRGBA8,
            // after the first image's 512.
            SrcImage second = MakeImage(20, 3, (x, y) => (x, y, 9, 200));

            byte[] joined = CtrTextureWriter.ConvertSrcImageToCTRFormatArray(new[] { first, second }, TexelFormat.eRGBA8, true);

            byte[] expected = CtrTextureWriter.ConvertSrcImageToCtrFormat(first, TexelFormat.eRGBA8, false, false).image
                .Concat(CtrTextureWriter.ConvertSrcImageToCtrFormat(second, TexelFormat.eRGBA8, false, false).image).ToArray();
            Assert.Equal(16 * 8 * 4 + 32 * 8 * 4, joined.Length);
            // The joined array must equal the two single-image outputs concatenated in array
            // order.
            Assert.Equal(expected, joined);
        }

        [Fact]
        public void UnsupportedFormatsAndMissingAlphaAreRefused()
        {
            // A format the writer does not handle throws a plain Exception whose message names the
            // format. eBC3 and eETC1A4 with a null alpha layer throw one whose message says alpha
            // is needed.
            Exception hilo = Assert.Throws<Exception>(() => CtrTextureWriter.ConvertSrcImageToCtrFormat(MakeImage(10, 6, Gradient), TexelFormat.eHILO8, false, false));
            Assert.Contains("eHILO8", hilo.Message);
            foreach (TexelFormat format in new[] { TexelFormat.eBC3, TexelFormat.eETC1A4 })
            {
                Exception noAlpha = Assert.Throws<Exception>(() => CtrTextureWriter.ConvertSrcImageToCtrFormat(MakeImage(10, 6, Gradient, withAlpha: false), format, false, false));
                Assert.Contains("needs alpha", noAlpha.Message);
            }
        }

        // Texel colours of a 12x8 image, padded to 16x8 with zero texels: each 4x4 block has its
        // own flat colour, but the block at x 8-11 is split side by side and the one at x 4-7,
        // y 4-7 is split into stacked halves.
        static readonly int[][] blockColors =
        {
            new[] { 200, 30, 90 }, new[] { 20, 220, 120 }, new[] { 255, 180, 0 }, new[] { 130, 130, 250 },
            new[] { 60, 60, 60 }, new[] { 100, 10, 200 }, new[] { 0, 90, 240 }, new[] { 240, 240, 20 },
        };

        /// <summary>
        /// Maps a texel to a colour from blockColors. The index x / 4 + 3 * (y / 4) counts three
        /// blocks per row, so blocks 0-5 cover the 12x8 image. Two overrides make the splits:
        /// colour 6 for x 10-11 of block 2, and colour 7 for y 6-7 of block 4. Alpha, 17x + 9y,
        /// tops out at 250 at (11, 7).
        /// </summary>
        static (int, int, int, int) Blocks(int x, int y)
        {
            int index = x / 4 + 3 * (y / 4);
            if (index == 2 && x >= 10)
            {
                index = 6;
            }
            if (index == 4 && y >= 6)
            {
                index = 7;
            }
            int[] color = blockColors[index];
            return (color[0], color[1], color[2], 17 * x + 9 * y);
        }

        /// <summary>
        /// Decodes texel n of the ETC1 colour word at offset without using the writer's code. On a
        /// little-endian machine, BitConverter reads the word as WriteWord stored it, low byte
        /// first. Bit 32 is the flip and bit 33 selects differential mode.
        /// </summary>
        static int[] DecodeEtc1(byte[] data, int offset, int n)
        {
            ulong word = BitConverter.ToUInt64(data, offset);
            int[,] tables = { { 2, 8 }, { 5, 17 }, { 9, 29 }, { 13, 42 }, { 18, 60 }, { 24, 80 }, { 33, 106 }, { 47, 183 } };
            bool flip = (word >> 32 & 1) == 1;
            bool diff = (word >> 33 & 1) == 1;
            int half = flip ? (n & 3) / 2 : n / 8;
            int table = (int)(word >> (half == 0 ? 37 : 34) & 7);
            // The high bit of the index is bit 16 + n and its low bit is bit n. index & 1 picks a
            // or b from the table, and indexes 2 and 3 negate it.
            int index = (int)((word >> (16 + n) & 1) << 1 | (word >> n & 1));
            int modifier = tables[table, index & 1] * (index < 2 ? 1 : -1);
            int[] color = new int[3];
            for (int c = 0; c < 3; c++)
            {
                int value;
                if (diff)
                {
                    int baseValue = (int)(word >> (59 - 8 * c) & 31);
                    int delta = (int)(word >> (56 - 8 * c) & 7);
                    // (delta ^ 4) - 4 sign-extends the 3-bit delta: 7 gives -1, 3 gives 3 and 4
                    // gives -4. Half 0 uses the base alone.
                    value = baseValue + (half == 1 ? (delta ^ 4) - 4 : 0);
                    // Widens 5 bits to 8 by repeating the top bits, so 31 becomes 255 and 16
                    // becomes 132.
                    value = value << 3 | value >> 2;
                }
                else
                {
                    // Individual mode keeps two 4-bit colours per channel, with half 1's four bits
                    // below half 0's. Multiplying by 17 maps 15 to 255.
                    value = (int)(word >> (60 - 8 * c - 4 * half) & 15) * 17;
                }
                color[c] = Math.Clamp(value + modifier, 0, 255);
            }
            return color;
        }

        [Theory]
        [InlineData(TexelFormat.eETC1, 8)]
        [InlineData(TexelFormat.eETC1A4, 16)]
        public void EtcFormatsCompressEachBlockCloseToItsTexels(TexelFormat format, int blockBytes)
        {
            byte[] image = CtrTextureWriter.ConvertSrcImageToCtrFormat(MakeImage(12, 8, Blocks), format, false, false).image;

            // 12x8 pads to 16x8, which is 8 blocks of 4x4. eETC1A4 puts an 8-byte alpha word
            // before each colour word, hence 16 bytes per block and a colorOffset of 8.
            Assert.Equal(16 * 8 / 16 * blockBytes, image.Length);
            int colorOffset = blockBytes - 8;
            for (int block = 0; block < 8; block++)
            {
                // Two tiles of four blocks: top-left, top-right, bottom-left, bottom-right.
                int blockX = block / 4 * 8 + block % 2 * 4;
                // For example, block 5 starts at (12, 0), wholly in padding, so the x < 12 test
                // below expects black there.
                int blockY = block % 4 / 2 * 4;
                for (int n = 0; n < 16; n++)
                {
                    // Texel n walks the block down each column, with n / 4 as the column, in the
                    // same order the writer uses.
                    int x = blockX + n / 4;
                    int y = blockY + n % 4;
                    var (r, g, b, a) = x < 12 ? Blocks(x, y) : (0, 0, 0, 0);
                    int[] decoded = DecodeEtc1(image, block * blockBytes + colorOffset, n);
                    // Each channel must be within 8 either way. The split blocks line up with ETC1
                    // halves: block 4 splits into columns 0-1 and 2-3 under flip 0, and block 3
                    // into rows 0-1 and 2-3 under flip 1.
                    Assert.InRange(decoded[0] - r, -8, 8);
                    Assert.InRange(decoded[1] - g, -8, 8);
                    Assert.InRange(decoded[2] - b, -8, 8);
                    if (format == TexelFormat.eETC1A4)
                    {
                        // Each texel's alpha is kept as its top four bits, at nibble n of the
                        // block's first word.
                        Assert.Equal(a >> 4, (int)(BitConverter.ToUInt64(image, block * 16) >> (4 * n) & 15));
                    }
                }
            }
        }
    }
}
