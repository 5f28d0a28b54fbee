/*
 * Holds one plane of image texels as a flat row-major byte buffer whose length and per-texel
 * layout follow the LayerType chosen at construction. SetValue and GetValue find a texel's bytes
 * at (y * width + x) times the bytes per texel, passing the first component through a single
 * ushort that carries red, a 16-bit palette index or alpha. COLOR_CMP only gets a buffer size;
 * reads and writes ignore it. ConvertCI_To_RGB reads each index, looks it up in the SrcImage's
 * PaletteTable and writes the colour into a new RGB24 layer.
 */
using System;

namespace LORVELIN.LayoutBinaryConverter.TexConv {
    public enum LayerType {
        COLOR_RGB24,
        COLOR_CI16,
        ALPHA_A8,
        COLOR_CMP
    }

    public class Layer {
        LayerType _type;
        int    _width;
        int    _height;
        byte[] _data;


        /// <summary>
        /// The size comes from CalcBufferSize; for example, a 4x4 COLOR_RGB24 layer gets 4*4*3 = 48
        /// bytes.
        /// </summary>
        public Layer(LayerType type, int width, int height) :
            this(type, width, height, CalcBufferSize(type, width, height)) {
        }

        /// <summary>
        /// bufSize alone decides the buffer length, so a caller-supplied size must cover width,
        /// height and the type's bytes per texel.
        /// </summary>
        public Layer(LayerType type, int width, int height, int bufSize) {
            this._type = type;
            this._width = width;
            this._height = height;
            this._data = new byte[bufSize];
        }


        public LayerType Type {
            get {
                return this._type;
            }
        }

        /// <summary>
        /// Changing Width changes the row stride used for indexing, but the buffer keeps the length
        /// set at construction.
        /// </summary>
        public int Width {
            get {
                return this._width;
            }
            set {
                    this._width = value;
            }
        }

        public int Height {
            get {
                return this._height;
            }
            set {
                this._height = value;
            }
        }

        public byte[] Data {
            get {
                return this._data;
            }
        }

        static int CalcBufferSize(LayerType type, int width, int height) {
            int size = 0;
            switch (type) {
            case LayerType.COLOR_RGB24:
                size = width * height * (24/8);
                break;
            case LayerType.COLOR_CI16:
                size = width * height * (16/8);
                break;
            case LayerType.ALPHA_A8:
                size = width * height * (8/8);
                break;
            case LayerType.COLOR_CMP:
                // Multiplication binds tighter than the shift, so this is four bits per texel: 4x4
                // gives 64 >> 3 = 8 bytes, and 2x2 gives 2, which is raised to 8.
                size = width * height * 4 >> 3; // /8
                if (size < 8) {
                    size = 8;
                }
                break;
            }

            return size;
        }

        /// <summary>
        /// RGB24 and A8 store only the low byte of ria, and CI16 stores all 16 bits; g and b are
        /// used only for RGB24.
        /// </summary>
        public void SetValue(int x, int y, ushort ria, byte g, byte b) {
            switch (this._type) {
            case LayerType.COLOR_RGB24:
            {
                int p = (y * this._width + x) * 3;
                this._data[p] = (byte)ria;
                this._data[p+1] = g;
                this._data[p+2] = b;
                break;
            }
            case LayerType.COLOR_CI16:
            {
                int p = (y * this._width + x) * 2;
                // The two bytes go in the byte order BitConverter uses on this platform, and
                // GetValue reads them back with the same order.
                Array.Copy(BitConverter.GetBytes(ria), 0, this._data, p, 2);
                break;
            }
            case LayerType.ALPHA_A8:
            {
                int p = (y * this._width + x);
                this._data[p] = (byte)ria;
                break;
            }
            case LayerType.COLOR_CMP:
                break;
            }
        }

        /// <summary>
        /// Only the outputs a type has are written; for CI16 and A8 the g and b references keep
        /// whatever the caller passed in.
        /// </summary>
        public void GetValue(int x, int y, ref ushort riaPtr, ref byte gPtr, ref byte bPtr) {
            switch (this._type) {
            case LayerType.COLOR_RGB24:
            {
                int p = (y * this._width + x) * 3;
                riaPtr = this._data[p];
                gPtr = this._data[p+1];
                bPtr = this._data[p+2];
                break;
            }
            case LayerType.COLOR_CI16:
            {
                int p = (y * this._width + x) * 2;
                riaPtr = BitConverter.ToUInt16(this._data, p);
                break;
            }
            case LayerType.ALPHA_A8:
                {
                    int p = (y * this._width + x);
                    riaPtr = this._data[p];
                    break;
            }
            case LayerType.COLOR_CMP:
                break;
            }
        }

        /// <summary>
        /// Gives a zero-filled buffer sized from the type and dimensions; other's texel data is not
        /// copied.
        /// </summary>
        public static Layer CreateSameSize(Layer other) {
            return new Layer(other._type, other._width, other._height);
        }

        public static Layer ConvertCI_To_RGB(SrcImage file, Layer srcLayer) {
            Layer retLayer = new Layer(LayerType.COLOR_RGB24, srcLayer._width, srcLayer._height);
            for (int y = 0; y < srcLayer._height; y++) {
                for (int x = 0; x < srcLayer._width; x++) {
                    ushort cidx = 0;
                    byte r = 0, g = 0, b = 0;
                    // r and g only fill the unused g and b slots here; the palette lookup on the
                    // next line overwrites them.
                    srcLayer.GetValue(x, y, ref cidx, ref r, ref g);
                    byte a;
                    // file.palPtr must hold an entry for every index stored in the layer, and the
                    // entry's alpha is dropped.
                    file.palPtr.Get(cidx, out r, out g, out b, out a);
                    retLayer.SetValue(x, y, r, g, b);
                }
            }
            return retLayer;
        }
    }

} // namespace
