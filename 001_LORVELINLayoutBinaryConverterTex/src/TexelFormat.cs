namespace LORVELIN.LayoutBinaryConverter.TexConv {
    /// <summary>
    /// The numeric order of these members is their stored value, so reordering changes any saved or
    /// compared value.
    /// </summary>
    public enum TexelFormat {
        L4,
        A4,
        L8,
        A8,
        LA4,
        LA8,
        HILO8,
        RGB565,
        RGB8,
        RGB5A1,
        RGBA4,
        RGBA8,
        ETC1,
        ETC1A4,
        BC1,
        BC2,
        BC3,
        BC4L,
        BC4A,
        BC5,
        RGB565_INDIRECT
    };

} // namespace
