namespace LORVELIN.LayoutBinaryConverter
{
    /// <summary>
    /// The result of converting one source image: the texel data in the CTR layout and how it is
    /// to be placed.
    /// </summary>
    public class ConvertedImage
    {
        public int neededAlignment;
        public int tileMode;
        public byte[] image;
    }
}
