// Stand-ins for the obfuscator's stream decoders. The encoded resources that they read are not part
// of these sources, so they decode nothing: each says so.
#pragma warning disable CS8981
using System.IO;

public static class ao
{
    public static Stream lq(Stream stream) => throw EncodedResources.Missing();
}

public static class v
{
    public static Stream dk(Stream stream) => throw EncodedResources.Missing();
}

public static class u
{
    public static Stream dj(Stream stream) => throw EncodedResources.Missing();
}

internal static class EncodedResources
{
    public static NotSupportedException Missing() =>
        new NotSupportedException("The encoded resources are not part of these sources, so this value can't be read.");
}
