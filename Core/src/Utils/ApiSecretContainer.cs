/*
 * Fixed binary layout of 165 bytes with Pack=1, no padding: a 4-byte magic, a version byte, two
 * 64-byte fields for key and secret, and a 32-byte hash.
 */
using System.Runtime.InteropServices;

namespace Core.Utils
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ApiSecretContainer
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] Magic;

        public byte Version;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] ConsumerKey;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] ConsumerSecret;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] StructureHash;
    }
}
