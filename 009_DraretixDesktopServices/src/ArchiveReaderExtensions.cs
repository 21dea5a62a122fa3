/*
 * Extension helpers that find numeric ids in an archive's directory tree. The two read methods
 * share InternalReadId, which scans .mpack files under a named subdirectory of the reader's base
 * directory and parses an id from each file name. GetNextIds instead parses top-level subdirectory
 * names through DirectoryArchiveHelper and returns one past the largest values found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draretix.Readers;

namespace Draretix.Desktop.Services
{
    public static class ArchiveReaderExtensions
    {
        public static IEnumerable<int> ReadAllExchangeIds(this DirectoryArchiveReader reader)
        {
            var subDirectoryName = "exchanges";

            return InternalReadId(reader, subDirectoryName);
        }

        public static IEnumerable<int> ReadAllConnectionIds(this DirectoryArchiveReader reader)
        {
            var subDirectoryName = "connections";

            return InternalReadId(reader, subDirectoryName);
        }

        private static IEnumerable<int> InternalReadId(DirectoryArchiveReader reader, string subDirectoryName)
        {
            var parent = new System.IO.DirectoryInfo(reader.BaseDirectory);

            var exchangeDirectory =
                new System.IO.DirectoryInfo(System.IO.Path.Combine(parent.FullName, subDirectoryName));

            // The parse-and-filter runs lazily as the caller iterates; names that fail to parse
            // map to 0 and are dropped together with any zero or negative id.
            var files = exchangeDirectory.EnumerateFiles("*.mpack", System.IO.SearchOption.AllDirectories)
                .Select(s => GetIdFromFileName(s.Name) ?? 0).Where(n => n > 0);

            return files;
        }

        private static int? GetIdFromFileName(string fileName)
        {
            // A name like "x-42.mpack" splits on '.' and '-' into three segments and the middle
            // one, 42, is parsed; any other segment count gives null.
            var segments = fileName.Split('.', '-');

            if (segments.Length != 3)
                return null;

            if (!int.TryParse(segments[1], out var value))
                return null;

            return value;
        }

        public static (int exchangeId, int connectionId) GetNextIds(string baseDirectory)
        {
            var maxExchangeId = new System.IO.DirectoryInfo(
                DirectoryArchiveHelper.GetExchangeDirectory(baseDirectory))
                .EnumerateDirectories("*", System.IO.SearchOption.TopDirectoryOnly)
                .Select(x => DirectoryArchiveHelper.TryParseIds(x.Name, out var v) ? v.exchangeId : 0)
                .OrderByDescending(r => r).DefaultIfEmpty(0).First();

            var maxConnectionId = new System.IO.DirectoryInfo(
                DirectoryArchiveHelper.GetConnectionDirectory(baseDirectory))
                .EnumerateDirectories("*", System.IO.SearchOption.TopDirectoryOnly)
                .Select(x => DirectoryArchiveHelper.TryParseIds(x.Name, out var v) ? v.exchangeId : 0)
                .OrderByDescending(r => r).DefaultIfEmpty(0).First();

            // DefaultIfEmpty(0) makes a directory with no parsable names yield 0, so the first ids
            // handed out are 1.
            return (maxExchangeId + 1, maxConnectionId + 1);
        }
    }
}
