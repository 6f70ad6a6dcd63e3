using System.IO;

namespace MathcadEFIPlugin.Properties
{
    // The SharpZipLib assembly, and userefi, a zip of mcaduser's build output
    internal static class Resources
    {
        internal static byte[] SharpZipLib => Read("SharpZipLib");

        internal static byte[] userefi => Read("userefi");

        static byte[] Read(string name)
        {
            MemoryStream memory = new MemoryStream();
            typeof(Resources).Assembly.GetManifestResourceStream(name).CopyTo(memory);
            return memory.ToArray();
        }
    }
}
