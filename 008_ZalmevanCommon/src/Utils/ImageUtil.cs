/*
 * Reads a whole file into memory and returns either its bytes or their Base64 encoding; file
 * errors propagate to the caller.
 */
using System;
using System.IO;

namespace Zalmevan.Common.Utils;

public class ImageUtil
{
    public static string ConvertImageToBase64(string imagePath)
    {
        return Convert.ToBase64String(ConvertImageToByte(imagePath));
    }

    public static byte[] ConvertImageToByte(string imagePath)
    {
        return File.ReadAllBytes(imagePath);
    }
}
