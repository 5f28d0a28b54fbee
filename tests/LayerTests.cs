/*
 * Checks Layer's storage and its palette conversion. SetValue and GetValue round-trip a texel at
 * its row-major byte offset in Data for RGB24, CI16 and A8 layers. CreateSameSize yields a zeroed
 * layer of the same type and size. ConvertCI_To_RGB replaces each index of a CI16 layer with the
 * first three values of its palette entry.
 */
using LORVELIN.LayoutBinaryConverter.TexConv;
using Xunit;

namespace LORVELIN.LayoutBinaryConverter.Tests
{
    public class LayerTests
    {
        [Fact]
        public void SetValueAndGetValueKeepEachTypesTexelsAtTheirOffsets()
        {
            Layer rgb = new Layer(LayerType.COLOR_RGB24, 3, 2);
            rgb.SetValue(2, 1, 10, 20, 30);
            // (2, 1) in a 3-wide layer is texel 5, which at three bytes per texel occupies bytes
            // 15-17.
            Assert.Equal(new byte[] { 10, 20, 30 }, rgb.Data[15..18]);
            ushort r = 0;
            byte g = 0, b = 0;
            rgb.GetValue(2, 1, ref r, ref g, ref b);
            Assert.Equal((10, 20, 30), (r, g, b));

            Layer ci = new Layer(LayerType.COLOR_CI16, 3, 2);
            ci.SetValue(1, 1, 0x1234, 0, 0);
            // (1, 1) is texel 4, which occupies bytes 8-9, low byte first.
            Assert.Equal(new byte[] { 0x34, 0x12 }, ci.Data[8..10]);
            ushort index = 0;
            ci.GetValue(1, 1, ref index, ref g, ref b);
            Assert.Equal(0x1234, index);

            Layer alpha = new Layer(LayerType.ALPHA_A8, 3, 2);
            alpha.SetValue(0, 1, 200, 0, 0);
            // (0, 1) is texel 3, at one byte per texel.
            Assert.Equal(200, alpha.Data[3]);
            ushort a = 0;
            alpha.GetValue(0, 1, ref a, ref g, ref b);
            Assert.Equal(200, a);

            Layer copy = Layer.CreateSameSize(rgb);
            Assert.Equal((LayerType.COLOR_RGB24, 3, 2), (copy.Type, copy.Width, copy.Height));
            Assert.All(copy.Data, value => Assert.Equal(0, value));
            // 3 x 2 texels at three bytes each gives 18 bytes.
            Assert.Equal(18, copy.Data.Length);
        }

        [Fact]
        public void ConvertCI_To_RGBLooksEachIndexUpInThePalette()
        {
            SrcImage image = new SrcImage();
            image.palPtr = new PaletteTable(3);
            image.palPtr.Set(0, 1, 2, 3, 4);
            image.palPtr.Set(1, 50, 60, 70, 80);
            image.palPtr.Set(2, 250, 240, 230, 220);
            Layer indexes = new Layer(LayerType.COLOR_CI16, 2, 2);
            indexes.SetValue(0, 0, 2, 0, 0);
            indexes.SetValue(1, 0, 0, 0, 0);
            indexes.SetValue(0, 1, 1, 0, 0);
            indexes.SetValue(1, 1, 2, 0, 0);

            Layer rgb = Layer.ConvertCI_To_RGB(image, indexes);

            Assert.Equal(LayerType.COLOR_RGB24, rgb.Type);
            // The indexes 2, 0, 1, 2, read row by row, give the palette's first three values in
            // turn. The fourth value passed to Set does not appear in the RGB24 data.
            Assert.Equal(new byte[] { 250, 240, 230, 1, 2, 3, 50, 60, 70, 250, 240, 230 }, rgb.Data);
            Assert.Equal(3, image.palPtr.numEntry);
            image.palPtr.Free();
            // Free leaves the table with no entries.
            Assert.Equal(0, image.palPtr.numEntry);
        }
    }
}
