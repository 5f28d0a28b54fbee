/*
 * Stores palette colours as one flat byte array, four bytes per entry in R, G, B, A order starting
 * at index * 4.
 */
namespace LORVELIN.LayoutBinaryConverter.TexConv {
    public class PaletteTable {
        enum ID {
            R, G, B, A
        }

        byte[] rgba;

        public PaletteTable(int numEntry) {
            rgba = new byte[numEntry*4];
        }

        /// <summary>
        /// Entry count is derived from the array length, and reports 0 once Free has cleared the
        /// array.
        /// </summary>
        public int numEntry {
            get {
                if (rgba != null) {
                    return rgba.Length / 4;
                }
                return 0;
            }
        }

        /// <summary>
        /// Index 3, for example, writes bytes 12 to 15.
        /// </summary>
        public void Set(int index, byte r, byte g, byte b, byte a) {
            int p = index * 4;
            rgba[p] = r;
            rgba[p+1] = g;
            rgba[p+2] = b;
            rgba[p+3] = a;
        }

        public void Get(int index, out byte rPtr, out byte gPtr, out byte bPtr, out byte aPtr) {
            int p = index * 4;
            rPtr = rgba[p];
            gPtr = rgba[p+1];
            bPtr = rgba[p+2];
            aPtr = rgba[p+3];
        }

        public void Free() {
            rgba = null;
        }
    }
} // namespace
