/*
 * Converts a source image, or an array of them, into packed texel bytes for a chosen TexelFormat.
 * ConvertSrcImageToCtrFormat first has CopyTexImageDataToGX2Surface expand the color layer, and
 * the alpha layer when one exists, into a temporary unmanaged block. In that block each pixel is
 * one 4-byte texel, or one 16-bit value for RGB565. It then repacks that block per format into a
 * managed buffer, zero-padded to power-of-two dimensions of at least 8. It hands the buffer to
 * ConvertToCTRFormat, frees the block and returns the result. ConvertSrcImageToCTRFormatArray
 * converts each image in turn and concatenates the results in input order.
 */
using System;
using System.Runtime.InteropServices;
using LORVELIN.LayoutBinaryConverter.TexConv;

namespace LORVELIN.LayoutBinaryConverter
{
    public partial class CtrTextureWriter
    {
        /// <summary>
        /// Returns a ConvertedImage with alignment 128 and tile mode 0, whose image field is
        /// whatever ConvertToCTRFormat returns for the packed buffer. degamma only reaches the copy
        /// step. If that step throws for texFormat, the temporary block is freed and the exception
        /// propagates, so no ConvertedImage is returned.
        /// </summary>
        public static ConvertedImage ConvertSrcImageToCtrFormat(SrcImage texImage, TexelFormat texFormat, bool convertTilling, bool degamma)
        {
            unsafe
            {
                ConvertedImage convertedImage = new ConvertedImage();
                // Width and height come from the color layer alone. The copy step reads the alpha
                // layer with these same counts, one byte per pixel.
                int width = texImage.lyColor.Width;
                int height = texImage.lyColor.Height;
                byte[] buffer = null;
                // width_ ends as the smallest power of two that is at least width, but never below
                // 8. Width 20 doubles 8 to 16 to 32 and stops at 32, while widths 1 through 8 keep
                // 8. The repacking cases size their buffers from width_ and height_ and pad each
                // row out to width_ texels.
                int width_ = 8;
                if (8 < width)
                {
                    do
                    {
                        width_ = width_ << 1;
                    }
                    while (width_ < width);
                }

                // height_ follows the same rule as width_: height 10 gives 16, and height 3 gives
                // 8. Rows from height up to height_ are written as all-zero rows.
                int height_ = 8;

                if (8 < height)
                {
                    do
                    {
                        height_ = height_ << 1;
                    }
                    while (height_ < height);
                }

                // Both values are set here the same way for every format and size. Nothing below
                // changes them.
                convertedImage.neededAlignment = 128;
                convertedImage.tileMode = 0;

                // numPixels counts only source pixels, not the padded width_ by height_ area. It
                // sizes the temporary block, which holds the image without padding.
                int numPixels = width * height;

                // Four bytes are reserved per source pixel. This covers every layout
                // CopyTexImageDataToGX2Surface writes: 4 bytes per texel, or 2 for RGB565. After a
                // successful copy, the block is released only after ConvertToCTRFormat has run.
                byte* tempTexture = (byte*)Marshal.AllocHGlobal(numPixels * 4).ToPointer();
                // This must run before the switch, because every case below reads its texels from
                // tempTexture. Each texel sits at a 4-byte stride, except in RGB565, where it sits
                // at a 2-byte stride. If it refuses the format, the block is freed before the
                // exception goes on.
                try
                {
                    CopyTexImageDataToGX2Surface(tempTexture, texImage, texFormat, degamma);
                }
                catch
                {
                    Marshal.FreeHGlobal(new IntPtr(tempTexture));
                    throw;
                }

                /* Convert the texture */
                switch (texFormat)
                {
                // These four formats store two texels per byte, so the buffer has width_ * height_
                // / 2 bytes: 20x10 pads to 32x16 and gives 256 bytes. Each texel value is read
                // from byte 0 of its 4-byte slot in tempTexture, where the copy step put luminance
                // or alpha.
                case TexelFormat.eL4:
                case TexelFormat.eA4:
                case TexelFormat.eBC4L:
                case TexelFormat.eBC4A:
                    {
                        buffer = new byte[height_ * width_ / 2];

                        // pSrc counts texels in tempTexture, and pSrc * 4 reaches a texel's first
                        // byte. pDst counts bytes in buffer, advancing once per pair of texels.
                        int pSrc = 0;
                        int pDst = 0;

                        if (0 < height)
                        {
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (1 < width)
                                {
                                    // cols starts at 1 and steps by 2, so a pass runs only while a
                                    // full pair is left. Width 5 runs two passes, at cols 1 and 3,
                                    // packing texels 0 to 3 into two bytes and leaving texel 4 for
                                    // the odd-texel step. Width 1 skips the loop entirely.
                                    int cols = 1;
                                    // The second texel's upper four bits form the high nibble and
                                    // the first texel's upper four bits form the low nibble, so
                                    // the left texel of a pair lands in the low nibble. Values
                                    // 0xA7 then 0x3C give 0x30 | 0x0A = 0x3A.
                                    do
                                    {
                                        /* Combine two pixels in one byte */
                                        buffer[pDst] = (byte)((*(pSrc * 4 + 4 + tempTexture) & 0xF0) | (*(pSrc * 4 + tempTexture) >> 4));
                                        pDst += 1;

                                        pSrc += 2;
                                        written += 2;
                                        cols += 2;
                                    }
                                    while (cols < width);
                                }

                                if (written < width)
                                {
                                    // A leftover odd texel goes into the low nibble and the high
                                    // nibble is zero. Adding 2 to written keeps the count in whole
                                    // bytes' worth of texels, so the row padding below starts at
                                    // the next byte.
                                    buffer[pDst] = (byte)(*(pSrc * 4 + tempTexture) >> 4);
                                    pDst += 1;

                                    pSrc += 1;
                                    written += 2;
                                }

                                // Without this, the next row would start mid-row and every later
                                // byte would shift. Each row must occupy exactly width_ / 2 bytes.
                                if (written < width_)
                                {
                                    // c is the number of zero bytes still needed, rounding the
                                    // remaining texel count up. Width 5 with width_ 8 leaves
                                    // written at 6 after the odd-texel step, so c = ((8 - 6 - 1)
                                    // >> 1) + 1 = 1: three data bytes plus one pad byte make 4.
                                    // Width 1 leaves written at 2, so c = ((8 - 2 - 1) >> 1) + 1 =
                                    // 3, again 4 bytes.
                                    uint c = (uint)(((width_ - written - 1) >> 1) + 1);

                                    do
                                    {
                                        buffer[pDst] = 0;
                                        pDst += 1;
                                        c = c - 1;
                                    } while (c > 0);
                                }

                                rows = rows - 1;
                            }
                            while (rows > 0);
                        }

                        // Each padding row is width_ / 2 zero bytes, since width_ is even and
                        // ((width_ - 1) >> 1) + 1 equals width_ / 2. After these rows pDst equals
                        // the buffer length.
                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    uint c = (uint)(((width_ - 1) >> 1) + 1);

                                    do
                                    {
                                        buffer[pDst] = 0;
                                        pDst += 1;
                                        c = c - 1;
                                    } while (c > 0);
                                }

                                padRows = padRows - 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // One byte per texel: byte 0 of each 4-byte slot, holding luminance or alpha, is
                // copied unchanged. The buffer is width_ * height_ bytes, so 20x10 gives 32 * 16 =
                // 512.
                case TexelFormat.eL8:
                case TexelFormat.eA8:
                    {
                        buffer = new byte[height_ * width_];

                        // src counts texels, and src * 4 reaches byte 0 of each slot. dst counts
                        // bytes in buffer.
                        int src = 0;
                        int dst = 0;

                        if (0 < height)
                        {
                            int rows = height;
                            do
                            {
                                int written = 0;
                                // A do-while body runs at least once, so each loop is guarded by a
                                // count check. With width 0, written stays 0 and the whole row
                                // becomes padding.
                                if (0 < width)
                                {
                                    int cols = width;
                                    written = width;
                                    do
                                    {
                                        buffer[dst] = *(src * 4 + tempTexture);
                                        dst += 1;

                                        src += 1;
                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                // The row is padded to width_ bytes: a 20-wide row gets 12 zero
                                // bytes, so the next row starts at a multiple of width_.
                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;
                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        // The remaining height_ - height rows are zero-filled in full, width_
                        // bytes each. For height 10 and height_ 16, that is 6 rows.
                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;
                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // One byte per texel. Luminance, in byte 0 of the slot, supplies the high nibble
                // and alpha, in byte 1, supplies the low nibble. Luminance 0xC8 with alpha 0x5F
                // gives 0xC0 | 0x05 = 0xC5.
                case TexelFormat.eLA4:
                case TexelFormat.eBC5:
                    {
                        buffer = new byte[height_ * width_];

                        int src = 0;
                        int dst = 0;

                        if (0 < height)
                        {
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    int cols = width;
                                    written = width;
                                    do
                                    {
                                        buffer[dst] = (byte)((*(tempTexture + src * 4) & 0xF0) | (*(tempTexture + src * 4 + 1) >> 4));
                                        dst += 1;

                                        src += 1;
                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;
                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;
                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // Two bytes per texel: the byte at slot offset 1 (alpha from the copy step) is
                // written first, then the byte at offset 0 (luminance). The buffer doubles to
                // width_ * height_ * 2 bytes, and padding writes zero pairs to match.
                case TexelFormat.eLA8:
                case TexelFormat.eHILO8:
                    {
                        buffer = new byte[height_ * width_ * 2];

                        int src = 0;
                        int dst = 0;

                        if (0 < height)
                        {
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    int cols = width;
                                    written = width;
                                    do
                                    {
                                        buffer[dst] = *(tempTexture + src * 4 + 1);
                                        dst += 1;

                                        buffer[dst] = *(src * 4 + tempTexture);
                                        dst += 1;

                                        src += 1;
                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                // Padding writes two zero bytes per missing texel, so every row
                                // spans width_ * 2 bytes.
                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // The copy step already packed each pixel into a 16-bit value at a 2-byte stride,
                // so src * 2 addresses it here instead of src * 4. Each value is written low byte
                // first, so the output is little-endian whatever the host order: 0xFC08 becomes
                // 0x08, 0xFC.
                case TexelFormat.eRGB565:
                    {
                        buffer = new byte[height_ * width_ * 2];

                        ushort pixel;
                        int src = 0;
                        int dst = 0;

                        if (0 < height)
                        {
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    int cols = width;
                                    written = width;
                                    do
                                    {
                                        // The read goes through a ushort pointer, matching how the
                                        // copy step wrote the value, so the two halves are
                                        // recovered by arithmetic rather than by byte position.
                                        pixel = *(ushort*)(src * 2 + tempTexture);
                                        src += 1;

                                        buffer[dst] = (byte)pixel;
                                        dst += 1;

                                        buffer[dst] = (byte)(pixel >> 8);
                                        dst += 1;

                                        cols = cols - 1;
                                    } while (cols > 0);
                                }

                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // srcRow starts at byte 1, the green byte, of the first texel. That makes src - 1
                // red, src green and src + 1 blue. The bytes are written blue, green, red, and
                // byte 3 of each slot is skipped. The buffer holds 3 bytes per padded texel.
                case TexelFormat.eRGB888:
                    {
                        buffer = new byte[height_ * width_ * 3];
                        int dst = 0;

                        if (0 < height)
                        {
                            // tempTexture has no row padding, so one source row is width * 4
                            // bytes. srcRow keeps the row start while src walks across the row.
                            int rowStride = width * 4;
                            byte* srcRow = tempTexture + 1;
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    byte* src = srcRow;
                                    int cols = width;
                                    // srcRow moves to the next row before the inner loop, which
                                    // works on its own copy in src. The next outer pass therefore
                                    // starts one full row further on.
                                    srcRow = rowStride + srcRow;
                                    written = width;
                                    do
                                    {
                                        buffer[dst] = *(src + 1);
                                        dst += 1;

                                        buffer[dst] = *src;
                                        dst += 1;

                                        buffer[dst] = *(src - 1);
                                        dst += 1;
                                        src += 4;

                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                // Each missing texel adds three zero bytes, keeping rows at width_
                                // * 3 bytes.
                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;
                                        buffer[dst] = 0;
                                        dst += 1;
                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // srcRow starts at byte 3, the alpha byte, so src - 3, src - 2 and src - 1 are
                // red, green and blue. The top 5 bits of each color go to bits 15–11, 10–6 and
                // 5–1, and the top bit of alpha goes to bit 0. Red 255, green 0, blue 0, alpha 255
                // gives 0xF801, written 0x01 then 0xF8. Any alpha below 128 leaves bit 0 clear.
                case TexelFormat.eRGB5A1:
                case TexelFormat.eBC1:
                    {
                        buffer = new byte[height_ * width_ * 2];

                        int dst = 0;

                        if (0 < height)
                        {
                            int rowStride = width * 4;
                            byte* srcRow = tempTexture + 3;
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    byte* src = srcRow;
                                    int cols = width;
                                    srcRow = rowStride + srcRow;
                                    written = width;
                                    do
                                    {
                                        // In (g << 3) & 0x7C0, the mask keeps the five high green
                                        // bits at positions 10–6. (b & 0xF8) >> 2 puts the five
                                        // high blue bits at 5–1, leaving bit 0 for alpha.
                                        ushort pixel = (ushort)(((*(src - 3) << 8) & 0xF800) | ((*(src - 2) << 3) & 0x7C0) | ((*(src - 1) & 0xF8) >> 2) | (*src >> 7));
                                        src += 4;

                                        buffer[dst] = (byte)pixel;
                                        dst += 1;

                                        buffer[dst] = (byte)(pixel >> 8);
                                        dst += 1;

                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // Same byte offsets as the 5-5-5-1 case, but the top 4 bits of red, green, blue
                // and alpha fill bits 15–12, 11–8, 7–4 and 3–0. Red 0xFF, green 0x80, blue 0x40,
                // alpha 0x20 gives 0xF000 | 0x800 | 0x40 | 0x2 = 0xF842, written 0x42 then 0xF8.
                case TexelFormat.eRGBA4:
                case TexelFormat.eBC2:
                    {
                        buffer = new byte[height_ * width_ * 2];

                        int dst = 0;

                        if (0 < height)
                        {
                            int rowStride = width * 4;
                            byte* srcRow = tempTexture + 3;
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    byte* src = srcRow;
                                    int cols = width;
                                    srcRow = rowStride + srcRow;
                                    written = width;
                                    do
                                    {
                                        ushort pixel = (ushort)(((*(src - 3) << 8) & 0xF000) | ((*(src - 2) << 4) & 0xF00) | (*(src - 1) & 0xF0) | (*src >> 4));
                                        src += 4;

                                        buffer[dst] = (byte)pixel;
                                        dst += 1;

                                        buffer[dst] = (byte)(pixel >> 8);
                                        dst += 1;

                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // srcRow starts at byte 2, the blue byte, so src - 2 is red, src - 1 green, src
                // blue and src + 1 alpha. The bytes are written alpha, blue, green, red, reversing
                // each texel. 20x10 gives 32 * 16 * 4 = 2048 bytes: each source row is 80 data
                // bytes plus 48 zero bytes, followed by 6 zero rows of 128 bytes.
                case TexelFormat.eRGBA8:
                case TexelFormat.eBC3:
                    {
                        buffer = new byte[height_ * width_ * 4];

                        int dst = 0;
                        if (0 < height)
                        {
                            int rowStride = width * 4;
                            byte* srcRow = tempTexture + 2;
                            int rows = height;
                            do
                            {
                                int written = 0;
                                if (0 < width)
                                {
                                    byte* src = srcRow;
                                    int cols = width;
                                    srcRow = rowStride + srcRow;
                                    written = width;
                                    do
                                    {
                                        buffer[dst] = *(src + 1);
                                        dst += 1;

                                        buffer[dst] = *src;
                                        dst += 1;

                                        buffer[dst] = *(src - 1);
                                        dst += 1;

                                        buffer[dst] = *(src - 2);
                                        dst += 1;
                                        src += 4;

                                        cols -= 1;
                                    }
                                    while (cols > 0);
                                }

                                if (written < width_)
                                {
                                    int padding = width_ - written;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                rows -= 1;
                            }
                            while (rows > 0);
                        }

                        if (height < height_)
                        {
                            int padRows = height_ - height;

                            do
                            {
                                if (0 < width_)
                                {
                                    int padding = width_;
                                    do
                                    {
                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        buffer[dst] = 0;
                                        dst += 1;

                                        padding -= 1;
                                    }
                                    while (padding > 0);
                                }

                                padRows -= 1;
                            }
                            while (padRows > 0);
                        }
                    }
                    break;

                // These two formats get no repacking here. buffer stays null, and
                // ConvertToCTRFormat receives null together with texImage and texFormat.
                case TexelFormat.eETC1:
                case TexelFormat.eETC1A4:
                    break;
                }

                // ConvertToCTRFormat gets the original image and format as well as the packed
                // bytes. Its return value is the only image data stored in the result.
                convertedImage.image = ConvertToCTRFormat(texImage, texFormat, buffer);

                // The repacking cases copy texels into the managed buffer by value and keep no
                // pointer into tempTexture, so nothing returned refers to the freed block.
                Marshal.FreeHGlobal(new IntPtr(tempTexture));

                return convertedImage;
            }
        }

        /// <summary>
        /// Each image is converted with both bool flags false. The outputs are joined in input
        /// order with no padding between them. An empty array yields a zero-length result. An
        /// exception from any image propagates, and nothing is returned.
        /// </summary>
        public static byte[] ConvertSrcImageToCTRFormatArray(SrcImage[] texImages, TexelFormat texFormat, bool tiling)
        {
            int imageCount = texImages.Length;
            ConvertedImage[] convertedImages = new ConvertedImage[imageCount];

            /* Convert to array of convertedImages*/
            int i = 0;
            // Guards the do-while against an empty array, which would otherwise index
            // convertedImages[0].
            if (0 < imageCount)
            {
                do
                {
                    convertedImages[i] = ConvertSrcImageToCtrFormat(texImages[i], texFormat, false, false);
                    i++;
                }
                while (i < texImages.Length);
            }

            // Lengths are summed first so a single array can hold every image: outputs of 2048 and
            // 512 bytes give 2560.
            int totalLength = 0;

            int j = 0;
            if (0 < imageCount)
            {
                do
                {
                    totalLength = convertedImages[j].image.Length + totalLength;
                    j++;
                }
                while (j < imageCount);
            }

            //Calculate length of all converted images
            byte[] new2DSTextureBuffer = new byte[totalLength];

            int index = 0;
            // imageIndex is the image being copied, while index tracks the write offset in the
            // output.
            int imageIndex = 0;

            if (0 < imageCount)
            {
                // Each image starts where the previous one ended. With the lengths above, the
                // second image is copied to offset 2048 and the copy finishes with index at 2560.
                do
                {
                    byte[] image = convertedImages[imageIndex].image;
                    Array.Copy(image, 0, new2DSTextureBuffer, index, image.Length);
                    index = image.Length + index;
                    imageIndex++;
                }
                while (imageIndex < convertedImages.Length);
            }

            return new2DSTextureBuffer;
        }

        /// <summary>
        /// Expects layer.Data to hold 3 bytes per pixel and an alpha layer, if present, to hold 1
        /// byte per pixel. Both must be tightly packed in row order with width * height pixels.
        /// Writes width * height texels linearly with no row padding: 4 bytes each, or 2 for
        /// RGB565. Unlisted formats throw before anything is written.
        /// </summary>
        private static unsafe void CopyTexImageDataToGX2Surface(byte* buffer, SrcImage texImage, TexelFormat texFormat, bool degamma)
        {
            uint height = (uint)texImage.lyColor.Height;
            uint width = (uint)texImage.lyColor.Width;

            Layer layer = texImage.lyColor;
            /* Use alpha-layer if its not null */
            Layer alphaLayer = texImage.lyAlpha == null ? layer : texImage.lyAlpha;
            // With no alpha layer, the color layer stands in. A stride of 3 steps alphaIndex over
            // whole color triples, so the value read as alpha is byte 0 of each pixel's triple.
            int alphaLayerStride = texImage.lyAlpha == null ? 3 : 1;

            switch (texFormat)
            {
            // Luminance is byte 0 of each color triple, optionally degamma'd, and goes to texel
            // byte 0. colorIndex steps by 3, so bytes 1 and 2 of each triple are not read, and
            // texel bytes 1–3 are zeroed.
            case TexelFormat.eL4:
            case TexelFormat.eL8:
            case TexelFormat.eBC4L:
                {
                    byte* ptr = buffer;
                    int colorIndex = 0;
                    for (uint y = 0; y < height; y++)
                    {
                        for (uint x = 0; x < width; x++)
                        {
                            byte luminance = layer.Data[colorIndex];
                            // Degamma raises the value to the power 2.2, scales it, truncates to
                            // uint and keeps the low 8 bits. 0 stays 0, and 128 gives about 55.98,
                            // truncated to 55, so mid-tones darken.
                            ptr[0] = degamma ? (byte)((uint)(Math.Pow(luminance, 2.2) * 0.00129465) & 255) : luminance;
                            ptr[1] = 0;
                            ptr[2] = 0;
                            ptr[3] = 0;
                            ptr += 4;
                            colorIndex += 3;
                        }
                    }
                }
                break;

            // Alpha goes to texel byte 0, read either from the alpha layer at stride 1 or from the
            // color layer at stride 3. Degamma is not applied to alpha.
            case TexelFormat.eA4:
            case TexelFormat.eA8:
            case TexelFormat.eBC4A:
                {
                    byte* ptr = buffer;
                    int alphaIndex = 0;
                    for (uint y = 0; y < height; y++)
                    {
                        for (uint x = 0; x < width; x++)
                        {
                            ptr[0] = alphaLayer.Data[alphaIndex];
                            ptr[1] = 0;
                            ptr[2] = 0;
                            ptr[3] = 0;
                            ptr += 4;
                            alphaIndex += alphaLayerStride;
                        }
                    }
                }
                break;

            // Luminance, optionally degamma'd, goes to byte 0 and alpha to byte 1. The repacking
            // cases for LA4, LA8 and BC5 rely on exactly these two offsets.
            case TexelFormat.eLA4:
            case TexelFormat.eLA8:
            case TexelFormat.eBC5:
                {
                    byte* ptr = buffer;
                    int colorIndex = 0;
                    int alphaIndex = 0;
                    for (uint y = 0; y < height; y++)
                    {
                        for (uint x = 0; x < width; x++)
                        {
                            byte luminance = layer.Data[colorIndex];
                            ptr[0] = degamma ? (byte)((uint)(Math.Pow(luminance, 2.2) * 0.00129465) & 255) : luminance;
                            ptr[1] = alphaLayer.Data[alphaIndex];
                            ptr[2] = 0;
                            ptr[3] = 0;
                            ptr += 4;
                            colorIndex += 3;
                            alphaIndex += alphaLayerStride;
                        }
                    }
                }
                break;

            // Packs directly to 16 bits at a 2-byte stride, using half the bytes of the 4-byte
            // layout. The top 5 bits of red go to bits 15–11, the top 6 of green to 10–5 and the
            // top 5 of blue to 4–0. Red 255, green 128, blue 64 gives 0xF800 | 0x400 | 0x8 =
            // 0xFC08.
            case TexelFormat.eRGB565:
                {
                    ushort* ptr = (ushort*)buffer;
                    int colorIndex = 0;
                    for (uint y = 0; y < height; y++)
                    {
                        for (uint x = 0; x < width; x++)
                        {
                            uint r = layer.Data[colorIndex];
                            uint g = layer.Data[colorIndex + 1];
                            uint b = layer.Data[colorIndex + 2];
                            // Degamma runs on each channel before packing, so it acts on full
                            // 8-bit values and the packing then drops the low bits.
                            if (degamma)
                            {
                                r = (uint)(Math.Pow(r, 2.2) * 0.00129465) & 255;
                                g = (uint)(Math.Pow(g, 2.2) * 0.00129465) & 255;
                                b = (uint)(Math.Pow(b, 2.2) * 0.00129465) & 255;
                            }
                            *ptr = (ushort)(((r & 0xF8) << 8) | ((g << 3) & 0x7E0) | (b >> 3));
                            ptr += 1;
                            colorIndex += 3;
                        }
                    }
                }
                break;

            // These nine formats share one layout: red, green and blue at bytes 0–2 and alpha at
            // byte 3. The repacking cases choose bytes by offset from this layout.
            case TexelFormat.eRGB888:
            case TexelFormat.eETC1:
            case TexelFormat.eRGB5A1:
            case TexelFormat.eRGBA4:
            case TexelFormat.eRGBA8:
            case TexelFormat.eBC1:
            case TexelFormat.eETC1A4:
            case TexelFormat.eBC2:
            case TexelFormat.eBC3:
                {
                    // ETC1A4, BC2 and BC3 throw here, before any byte is written, when no alpha
                    // layer exists. The caller's catch then frees the block.
                    if (texImage.lyAlpha == null && (texFormat == TexelFormat.eETC1A4 || texFormat == TexelFormat.eBC2 || texFormat == TexelFormat.eBC3))
                    {
                        throw new Exception("this format needs alpha channel - " + texFormat);
                    }

                    // When useAlpha is false, byte 3 is 255. That happens for RGB888 and ETC1 even
                    // when an alpha layer exists, and for the other formats when none does.
                    bool useAlpha = texImage.lyAlpha != null && texFormat != TexelFormat.eRGB888 && texFormat != TexelFormat.eETC1;

                    byte* ptr = buffer;
                    int colorIndex = 0;
                    int alphaIndex = 0;
                    for (uint y = 0; y < height; y++)
                    {
                        for (uint x = 0; x < width; x++)
                        {
                            byte r = layer.Data[colorIndex];
                            byte g = layer.Data[colorIndex + 1];
                            byte b = layer.Data[colorIndex + 2];
                            if (degamma)
                            {
                                r = (byte)((uint)(Math.Pow(r, 2.2) * 0.00129465) & 255);
                                g = (byte)((uint)(Math.Pow(g, 2.2) * 0.00129465) & 255);
                                b = (byte)((uint)(Math.Pow(b, 2.2) * 0.00129465) & 255);
                            }
                            ptr[0] = r;
                            ptr[1] = g;
                            ptr[2] = b;
                            ptr[3] = useAlpha ? alphaLayer.Data[alphaIndex] : (byte)255;
                            ptr += 4;
                            colorIndex += 3;
                            // alphaIndex advances whether or not it is read, so when useAlpha is
                            // true it stays in step with the pixel being written.
                            alphaIndex += alphaLayerStride;
                        }
                    }
                }
                break;

            // eHILO8 and any value not listed above throw here. ConvertSrcImageToCtrFormat then
            // frees its block and rethrows, so its LA8/HILO8 repacking case runs only for LA8.
            case TexelFormat.eHILO8:
            default:
                throw new Exception("invalid texture format. - " + texFormat);
            }
        }
    }
}
