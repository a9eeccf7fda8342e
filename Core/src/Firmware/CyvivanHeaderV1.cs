using System.Runtime.InteropServices;

namespace Core.Firmware;

// 480-byte firmware header.
//
// Total = 4 (Magic) + 1 (FormatVersion) + 4 (TargetEcuId) + 16 (version)
//       + 8 (PayloadSize) + 32 (PayloadHash) + 415 (Reserved) = 480.
// Pack=1 keeps the marshalled size matching the layout exactly.
public enum EcuModelId : byte
{
    Unknown = 0,
    X3MG1   = 1,
    ProR    = 2,
}

/// <summary>
/// Pack=1 removes alignment padding. The byte[] fields need arrays of exactly their SizeConst
/// length when marshalled.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct CyvivanHeaderV1
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] Magic;

    public byte FormatVersion;

    /// <summary>
    /// Compared against EcuModelId values, but stored as a 4-byte int to keep the layout fixed.
    /// </summary>
    public int TargetEcuId;

    /// <summary>
    /// The 16-byte version is four ints: Major, Minor, Build and Revision.
    /// </summary>
    public int Major;
    public int Minor;
    public int Build;
    public int Revision;

    public long PayloadSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] PayloadHash;

    /// <summary>
    /// Padding that keeps the total at 480. Shrink it by the same amount if any field is added.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 415)]
    public byte[] Reserved;
}
