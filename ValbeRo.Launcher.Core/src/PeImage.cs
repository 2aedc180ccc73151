/*
 * Extracts the file version from a 64-bit Windows executable by reading its PE headers directly
 * from bytes. Rsrc follows the DOS header to the PE header, requires the x64 machine type and
 * locates the .rsrc section. VersionIn then walks the resource tree through FindEntry to the
 * version data and scans it for the fixed-file-info signature. Out-of-range reads on damaged or
 * truncated images throw ArgumentOutOfRangeException, which ReadX64FileVersion turns into null.
 */
using System.Buffers.Binary;
using System.Reflection.PortableExecutable;

namespace ValbeRo.Launcher.Core;

/// <summary>Reads PE images, enough to tell which version an executable is.</summary>
public static class PeImage
{
    private readonly record struct Section(int VirtualAddress, int Size, int Offset);

    /// <summary>The executable's own FileVersion (VS_VERSION_INFO), or null when the file
    /// is not a 64-bit PE image or carries no version resource.</summary>
    public static Version? ReadX64FileVersion(string path)
    {
        var image = File.ReadAllBytes(path);
        try
        {
            return Rsrc(image) is { } rsrc ? VersionIn(image, rsrc) : null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static Section? Rsrc(byte[] image)
    {
        if (image.Length < 64 || image[0] != 'M' || image[1] != 'Z')
        {
            return null;
        }

        // Offset 60 holds e_lfanew, the file offset of the PE signature. Values below 64 would
        // overlap the DOS header.
        var pe = BinaryPrimitives.ReadInt32LittleEndian(image.AsSpan(60));
        if (pe < 64 || !image.AsSpan(pe, 4).SequenceEqual("PE\0\0"u8))
        {
            return null;
        }

        // Any architecture other than x64 gives null.
        if (BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 4)) != (ushort)Machine.Amd64)
        {
            return null;
        }

        var sections = Math.Min((int)BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 6)), 96);
        // The section table starts after the 24-byte signature and COFF header plus the optional
        // header, whose size is read at pe + 20. The section count read above is capped at 96.
        var table = pe + 24 + BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(pe + 20));
        for (var i = 0; i < sections; i++)
        {
            var section = image.AsSpan(table + (i * 40), 40);
            if (!section[..8].TrimEnd((byte)0).SequenceEqual(".rsrc"u8))
            {
                continue;
            }

            // Each 40-byte section header holds VirtualAddress, SizeOfRawData and PointerToRawData
            // at bytes 12, 16 and 20.
            var found = new Section(
                BinaryPrimitives.ReadInt32LittleEndian(section[12..]),
                BinaryPrimitives.ReadInt32LittleEndian(section[16..]),
                BinaryPrimitives.ReadInt32LittleEndian(section[20..]));
            return found.Offset >= 0 && found.Size > 0 && found.Offset + found.Size <= image.Length ? found : null;
        }

        return null;
    }

    private static Version? VersionIn(byte[] image, Section rsrc)
    {
        var resources = image.AsSpan(rsrc.Offset, rsrc.Size);
        var entry = FindEntry(resources, 0, 16); // RT_VERSION
        // A set high bit marks a subdirectory. Up to two more levels are descended, the name and
        // then the language, taking the first entry at each.
        for (var depth = 1; depth < 3 && entry is { } e && (e & 0x80000000u) != 0; depth++)
        {
            entry = FindEntry(resources, (int)(e & 0x7fffffff), null);
        }

        if (entry is not { } data || (data & 0x80000000u) != 0)
        {
            return null;
        }

        var rva = BinaryPrimitives.ReadInt32LittleEndian(resources[(int)data..]);
        var length = BinaryPrimitives.ReadInt32LittleEndian(resources[((int)data + 4)..]);
        // The data entry holds an RVA, so subtracting the section's VirtualAddress turns it into
        // an offset within the section bytes.
        var block = resources.Slice(rva - rsrc.VirtualAddress, length);

        // VS_FIXEDFILEINFO is searched by its signature rather than by walking the
        // VS_VERSIONINFO structure.
        for (var at = 0; at + 16 <= block.Length; at += 4)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(block[at..]) != VsFixedFileInfoSignature)
            {
                continue;
            }

            // The words after the structure-version field hold the file version's high and low
            // halves. For example, 0x00010002 and 0x00030004 give 1.2.3.4.
            var most = BinaryPrimitives.ReadUInt32LittleEndian(block[(at + 8)..]);
            var least = BinaryPrimitives.ReadUInt32LittleEndian(block[(at + 12)..]);
            return new Version((int)(most >> 16), (int)(most & 0xffff), (int)(least >> 16), (int)(least & 0xffff));
        }

        return null;
    }

    // VS_FIXEDFILEINFO's dwSignature.
    private const uint VsFixedFileInfoSignature = 0xFEEF04BD;

    private static uint? FindEntry(ReadOnlySpan<byte> resources, int directory, int? id)
    {
        // A directory stores its named and ID entry counts at offsets 12 and 14, and its 8-byte
        // entries start at 16. When id is null, the first entry is returned.
        var entries = BinaryPrimitives.ReadUInt16LittleEndian(resources[(directory + 12)..])
            + BinaryPrimitives.ReadUInt16LittleEndian(resources[(directory + 14)..]);
        for (var i = 0; i < entries; i++)
        {
            var at = directory + 16 + (i * 8);
            var slot = resources.Slice(at, 8);
            if (id is not null && BinaryPrimitives.ReadUInt32LittleEndian(slot) != (uint)id)
            {
                continue;
            }

            return BinaryPrimitives.ReadUInt32LittleEndian(slot[4..]);
        }

        return null;
    }
}
