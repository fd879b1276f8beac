/*
 * Immutable manifest record pairing a relative file path with its expected hash and a lock flag.
 */
namespace BradaLor
{
    internal sealed class ManifestEntry
    {
        public readonly string RelativePath;
        public readonly string Hash;
        public readonly bool Lock;

        public ManifestEntry(string relativePath, string hash, bool locked)
        {
            RelativePath = relativePath;
            Hash = hash;
            Lock = locked;
        }
    }
}
