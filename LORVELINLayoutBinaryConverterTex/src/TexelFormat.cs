/*
 * Names the texel encodings; with no explicit values, members are numbered 0 (eL4) through 20
 * (eRGB565_INDIRECT) in declaration order.
 */
namespace LORVELIN.LayoutBinaryConverter.TexConv {
    public enum TexelFormat {
        eL4,
        eA4,
        eL8,
        eA8,
        eLA4,
        eLA8,
        eHILO8,
        eRGB565,
        eRGB888,
        eRGB5A1,
        eRGBA4,
        eRGBA8,
        eETC1,
        eETC1A4,
        eBC1,
        eBC2,
        eBC3,
        eBC4L,
        eBC4A,
        eBC5,
        eRGB565_INDIRECT
    };

} // namespace
