// Converts a 10x6 image made in code to the format named on the command line and writes the
// texture data to a file: dotnet run --project example -- eRGBA8 out.bin
using System;
using System.IO;
using LORVELIN.LayoutBinaryConverter;
using LORVELIN.LayoutBinaryConverter.TexConv;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Example FORMAT OUTPUT_FILE   (FORMAT: eL4, eRGBA8, eETC1, ...)");
    return 1;
}

TexelFormat format = Enum.Parse<TexelFormat>(args[0]);
SrcImage image = new SrcImage();
image.name = "example";
image.lyColor = new Layer(LayerType.COLOR_RGB24, 10, 6);
image.lyAlpha = new Layer(LayerType.ALPHA_A8, 10, 6);
for (int y = 0; y < 6; y++)
{
    for (int x = 0; x < 10; x++)
    {
        image.lyColor.SetValue(x, y, (ushort)(x * 25), (byte)(y * 40), 128);
        image.lyAlpha.SetValue(x, y, (ushort)(255 - x * 20), 0, 0);
    }
}

ConvertedImage converted = CtrTextureWriter.ConvertSrcImageToCtrFormat(image, format, true, false);
File.WriteAllBytes(args[1], converted.image);
Console.WriteLine(format + ": " + converted.image.Length + " bytes");
return 0;
