/*
 * Stand-in for the Windows Script Host object model (IWshRuntimeLibrary): WshShell.CreateShortcut
 * reads a real .lnk file (MS-SHLLINK): the header's flags and icon index, the LinkInfo local base
 * path and common path suffix (the target), and the string data (relative path, working
 * directory, arguments, icon location). IconLocation is "path,index" as WSH gives it.
 */
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Read-only in this stub. The real IWshShortcut also lets these four properties be set, and it
    /// has Save, Description, Hotkey and WindowStyle, none of which exist here.
    /// </summary>
    public interface IWshShortcut
    {
        string TargetPath { get; }

        string WorkingDirectory { get; }

        string Arguments { get; }

        string IconLocation { get; }
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new WshShortcut(pathLink);
    }

    internal class WshShortcut : IWshShortcut
    {
        private const int HasLinkTargetIdList = 0x1;
        private const int HasLinkInfo = 0x2;
        private const int HasName = 0x4;
        private const int HasRelativePath = 0x8;
        private const int HasWorkingDir = 0x10;
        private const int HasArguments = 0x20;
        private const int HasIconLocation = 0x40;
        private const int IsUnicode = 0x80;

        public WshShortcut(string path)
        {
            TargetPath = WorkingDirectory = Arguments = string.Empty;
            IconLocation = ",0";
            if (!File.Exists(path))
            {
                return;
            }

            var data = File.ReadAllBytes(path);
            if (data.Length < 0x4C || BitConverter.ToInt32(data, 0) != 0x4C)
            {
                throw new InvalidDataException("Not a shell link: " + path);
            }

            var flags = BitConverter.ToInt32(data, 0x14);
            var iconIndex = BitConverter.ToInt32(data, 0x38);
            var position = 0x4C;
            // The ID list is only stepped over and never read, whereas the real shortcut object
            // also takes TargetPath from it, so a link with neither LinkInfo nor a relative path
            // gives an empty TargetPath here.
            if ((flags & HasLinkTargetIdList) != 0)
            {
                position += 2 + BitConverter.ToUInt16(data, position);
            }

            if ((flags & HasLinkInfo) != 0)
            {
                TargetPath = ReadLinkInfoTarget(data, position);
                position += BitConverter.ToInt32(data, position);
            }

            var unicode = (flags & IsUnicode) != 0;
            string Next(int flag) => (flags & flag) != 0 ? ReadCountedString(data, ref position, unicode) : null;
            Next(HasName);
            var relativePath = Next(HasRelativePath);
            WorkingDirectory = Next(HasWorkingDir) ?? string.Empty;
            Arguments = Next(HasArguments) ?? string.Empty;
            IconLocation = (Next(HasIconLocation) ?? string.Empty) + "," + iconIndex;

            if (string.IsNullOrEmpty(TargetPath) && !string.IsNullOrEmpty(relativePath))
            {
                TargetPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), relativePath));
            }
        }

        public string TargetPath { get; }

        public string WorkingDirectory { get; }

        public string Arguments { get; }

        public string IconLocation { get; }

        /// <summary>LocalBasePath followed by CommonPathSuffix, in Unicode when the header has their offsets.</summary>
        private static string ReadLinkInfoTarget(byte[] data, int start)
        {
            var headerSize = BitConverter.ToInt32(data, start + 4);
            var linkInfoFlags = BitConverter.ToInt32(data, start + 8);
            if ((linkInfoFlags & 0x1) == 0)
            {
                return string.Empty;
            }

            if (headerSize >= 0x24)
            {
                return ReadTerminated(data, start + BitConverter.ToInt32(data, start + 0x1C), true)
                    + ReadTerminated(data, start + BitConverter.ToInt32(data, start + 0x20), true);
            }

            return ReadTerminated(data, start + BitConverter.ToInt32(data, start + 0x10), false)
                + ReadTerminated(data, start + BitConverter.ToInt32(data, start + 0x18), false);
        }

        private static string ReadTerminated(byte[] data, int offset, bool unicode)
        {
            var end = offset;
            while (end + (unicode ? 1 : 0) < data.Length && (data[end] != 0 || (unicode && data[end + 1] != 0)))
            {
                end += unicode ? 2 : 1;
            }

            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset, end - offset);
        }

        private static string ReadCountedString(byte[] data, ref int position, bool unicode)
        {
            var characters = BitConverter.ToUInt16(data, position);
            var length = characters * (unicode ? 2 : 1);
            var text = (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, position + 2, length);
            position += 2 + length;
            return text;
        }
    }
}
