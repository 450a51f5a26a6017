/*
 * Lists the entries under a folder that match a pattern, one folder at a time, so an unreadable
 * folder loses only its own entries and its sub-folders. The walk is lazy and starts again on each
 * enumeration. A stack of pending folders drives it, and each folder's matches are yielded before
 * any of its sub-folders is opened.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace NordaDex.CustomGamePlugin
{
    /// <summary>
    /// The files and folders under a folder that match a pattern, walking sub-folders for
    /// SearchOption.AllDirectories; a folder that cannot be read is skipped instead of ending the walk.
    /// </summary>
    internal class SafeFileEnumerator : IEnumerable<FileSystemInfo>
    {
        private readonly string path;
        private readonly string pattern;
        private readonly SearchOption option;

        public SafeFileEnumerator(string path, string pattern, SearchOption option)
        {
            this.path = path;
            this.pattern = pattern;
            this.option = option;
        }

        public IEnumerator<FileSystemInfo> GetEnumerator()
        {
            // Pending folders. At first the root is the only entry, so an unreadable root yields
            // nothing.
            var folders = new Stack<DirectoryInfo>();
            folders.Push(new DirectoryInfo(path));
            while (folders.Count > 0)
            {
                var folder = folders.Pop();
                FileSystemInfo[] matches;
                DirectoryInfo[] children;
                try
                {
                    // Both reads share one try, so if listing the sub-folders fails, the matches
                    // already read for that folder are dropped too.
                    matches = folder.GetFileSystemInfos(pattern, SearchOption.TopDirectoryOnly);
                    children = option == SearchOption.AllDirectories ? folder.GetDirectories() : new DirectoryInfo[0];
                }
                catch (IOException)
                {
                    continue;
                }
                catch (System.UnauthorizedAccessException)
                {
                    continue;
                }
                catch (System.Security.SecurityException)
                {
                    continue;
                }

                foreach (var match in matches)
                {
                    yield return match;
                }

                // Children are pushed in reverse so they pop in listed order. For children A and
                // B, B is pushed first and then A, so all of A's subtree comes out before B.
                for (var i = children.Length - 1; i >= 0; i--)
                {
                    folders.Push(children[i]);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
