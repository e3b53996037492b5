/*
 * Lists directories or files under a path, recursing into subfolders when AllDirectories is asked
 * for. A folder that denies access yields nothing instead of failing the whole walk. Matches from
 * deeper levels come before the current folder's own matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace LorroTix.CSE.Client.Misc
{
    public static class SafeFileEnumerator
    {
        public static IEnumerable<string> EnumerateDirectories(string parentDirectory, string searchPattern, SearchOption searchOpt)
        {
            try
            {
                var directories = Enumerable.Empty<string>();
                // Recursion walks every subfolder whatever its name; searchPattern is applied only
                // to the names listed at each level.
                if (searchOpt == SearchOption.AllDirectories)
                    directories = Directory.EnumerateDirectories(parentDirectory)
                        .SelectMany(x => EnumerateDirectories(x, searchPattern, searchOpt));

                return directories.Concat(Directory.EnumerateDirectories(parentDirectory, searchPattern));
            }
            catch (UnauthorizedAccessException) { return Enumerable.Empty<string>(); }
        }

        public static IEnumerable<String> EnumerateFiles(string path, string searchPattern, SearchOption searchOpt)
        {
            try
            {
                var files = Enumerable.Empty<string>();
                if (searchOpt == SearchOption.AllDirectories)
                     files = Directory.EnumerateDirectories(path).SelectMany(x => EnumerateFiles(x, searchPattern, searchOpt));

                return files.Concat(Directory.EnumerateFiles(path, searchPattern));
            }
            catch (UnauthorizedAccessException) { return Enumerable.Empty<string>(); }
        }
    }
}
