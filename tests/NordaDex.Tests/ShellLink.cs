/*
 * Builds small Windows shortcut files for the tests from a target path and optional arguments and
 * icon location, writing each block at offsets computed from the lengths of what precedes it.
 */
using System.IO;
using System.Text;

namespace NordaDex.Tests
{
    /// <summary>Writes .lnk files (MS-SHLLINK) the way Windows does: LinkInfo with the local path, Unicode string data.</summary>
    internal static class ShellLink
    {
        public static void Write(string path, string target, string arguments = "", string iconLocation = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var localPath = Encoding.Default.GetBytes(target + "\0");
            var volumeId = new byte[17];
            volumeId[0] = 17;
            volumeId[4] = 3;
            volumeId[12] = 16;
            // The LinkInfo header of seven ints is 0x1C bytes, followed by the volume block, the
            // path with its terminator and one trailing zero byte. For a four-character target in
            // a single-byte encoding that gives 28 + 17 + 5 + 1 = 51.
            var linkInfoSize = 0x1C + volumeId.Length + localPath.Length + 1;

            using (var writer = new BinaryWriter(File.Create(path), Encoding.Unicode))
            {
                writer.Write(0x4C);
                writer.Write(new byte[] { 1, 0x14, 2, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 });
                writer.Write(0x2 | 0x20 | 0x40 | 0x80);
                // The header written so far is 4 + 16 + 4 = 0x18 bytes; zeros pad it to 0x4C.
                writer.Write(new byte[0x4C - 0x18]);

                writer.Write(linkInfoSize);
                writer.Write(0x1C);
                writer.Write(1);
                writer.Write(0x1C);
                writer.Write(0x1C + volumeId.Length);
                writer.Write(0);
                writer.Write(0x1C + volumeId.Length + localPath.Length);
                writer.Write(volumeId);
                writer.Write(localPath);
                writer.Write((byte)0);

                foreach (var text in new[] { arguments, iconLocation })
                {
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }
            }
        }
    }
}
