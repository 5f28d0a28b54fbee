namespace LORVELIN.LayoutBinaryConverter.TexConv {
    /// <summary>
    /// An image as given as input for converting
    /// </summary>
    public class SrcImage {
        public string        name;
        /// <summary>
        /// For palette images this holds indices that refer to palPtr.
        /// </summary>
        public Layer         lyColor;	// The decomposition of image into main color ...
        public Layer         lyAlpha;	// ... and alpha
        public PaletteTable  palPtr;
    }
} // namespace
