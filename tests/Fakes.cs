/*
 * Test doubles for the launcher tests. FakeServer is an HttpMessageHandler that answers from an
 * in-memory map of paths to bytes. Publish stores the release files under objects/<sha256> and
 * uses Put to serve a channel pointer and manifest for them. TestPe builds a small executable
 * image whose version resource carries a chosen version, so that self-update can be checked
 * against real PE parsing.
 */
using System.Buffers.Binary;
using System.Net;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeRo.Launcher.Core;

namespace TorleNix.Tests;

/// <summary>Stands in for the update server: serves files by path, or fails as an unreachable host.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// The release's two files: "#!/bin/sh\n" is 10 bytes and "A" is 1, so a fresh install
    /// downloads 11 bytes, and data/a.pak sits in the managed folder.
    /// </summary>
    public static readonly Dictionary<string, string> Release = new()
    {
        ["game.sh"] = "#!/bin/sh\n",
        ["data/a.pak"] = "A",
    };

    /// <summary>
    /// Keys are request paths without the leading slash.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new();

    /// <summary>
    /// Records each answered path in order. Offline requests throw before they are recorded.
    /// </summary>
    public List<string> Requests { get; } = new();

    public bool Offline { get; set; }

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Puts each file under objects/, and a manifest listing them behind the beta channel.</summary>
    public ReleaseManifest Publish(string minLauncherVersion = "1.0.0", LauncherBlob? launcher = null)
    {
        var files = Release.Select(f =>
        {
            var bytes = Encoding.UTF8.GetBytes(f.Value);
            Files["objects/" + Sha256(bytes)] = bytes;
            return new ManifestFile { Path = f.Key, Size = bytes.Length, Sha256 = Sha256(bytes) };
        }).ToList();
        // The padded GameVersion lets tests see it shown trimmed as "0.9.1".
        var manifest = new ReleaseManifest
        {
            SchemaVersion = 1, BuildId = "b1", MinLauncherVersion = minLauncherVersion, Files = files,
            ManagedDirs = ["data"], Entry = "game.sh", GameVersion = " 0.9.1 ", Launcher = launcher,
        };
        Put(manifest);
        return manifest;
    }

    public void Put(ReleaseManifest manifest)
    {
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var channel = new ChannelPointer { SchemaVersion = 1, BuildId = manifest.BuildId, Manifest = ManifestValidator.ManifestPathOf(manifest.BuildId) };
        // The pointer is always served as the beta channel, the one launchers built with default
        // settings ask for.
        Files["channels/beta.json"] = JsonSerializer.SerializeToUtf8Bytes(channel, web);
        Files[channel.Manifest] = JsonSerializer.SerializeToUtf8Bytes(manifest, web);
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (Offline)
        {
            // The launcher maps HttpRequestException to the Offline outcome.
            throw new HttpRequestException("connection refused");
        }

        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        Requests.Add(path);
        // An unknown path answers 404, which EnsureSuccessStatusCode turns into
        // HttpRequestException, so a missing channel also reads as Offline.
        return Task.FromResult(Files.TryGetValue(path, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

internal static class TestPe
{
    /// <summary>
    /// A minimal PE image: headers, one .rsrc section with a version resource (type, name and
    /// language directories, a data entry, then VS_FIXEDFILEINFO).
    /// </summary>
    public static byte[] Build(Version version, Machine machine = Machine.Amd64)
    {
        var image = new byte[0x300];
        void W16(int at, int value) => BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(at), (ushort)value);
        void W32(int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(at), value);
        // Writes a one-entry resource directory at the given offset: the entry count at +14, then
        // the entry's id and target.
        void Directory(int at, uint id, uint target)
        {
            W16(at + 14, 1);
            W32(at + 16, id);
            W32(at + 20, target);
        }

        "MZ"u8.CopyTo(image);
        // Offset 60 holds where the PE signature starts, here 64.
        W32(60, 64);
        "PE\0\0"u8.CopyTo(image.AsSpan(64));
        W16(68, (int)machine);
        // One section, whose header follows the file header directly at 88.
        W16(70, 1);
        ".rsrc"u8.CopyTo(image.AsSpan(88));
        // The section's virtual address 0x1000, raw size 0x100 and raw offset 0x200.
        W32(100, 0x1000);
        W32(104, 0x100);
        W32(108, 0x200);
        // Directory targets are relative to the section start 0x200, and the high bit marks a
        // subdirectory: 24 leads to 0x218, 48 to 0x230, and 72 to the data entry at 0x248.
        Directory(0x200, 16, 0x80000000 | 24);
        Directory(0x218, 1, 0x80000000 | 48);
        Directory(0x230, 0x409, 72);
        // The data entry's address 0x1000 + 96 maps back to file offset 0x200 + 96 = 0x260, where
        // the 64-byte fixed info starts.
        W32(0x248, 0x1000 + 96);
        W32(0x24c, 64);
        W32(0x260, 0xFEEF04BD);
        W32(0x268, (uint)((version.Major << 16) | version.Minor));
        W32(0x26c, (uint)((version.Build << 16) | version.Revision));
        return image;
    }
}
