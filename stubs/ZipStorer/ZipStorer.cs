// Replacement for ZipStorer, which no package registry serves: only the members this project
// calls, handing the zip work on to the framework's System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Prisatro.Tools
{
    public class ZipStorer
    {
        /// <summary>
        /// Only Deflate is defined in this stub, whereas ZipStorer's Compression also has Store =
        /// 0.
        /// </summary>
        public enum Compression : ushort
        {
            Deflate = 8
        }

        public struct ZipFileEntry
        {
            public string FilenameInZip;
            public long FileSize;
            public DateTime ModifyTime;
        }

        private readonly System.IO.Compression.ZipArchive archive;

        /// <param name="ownsStream">true when the stream was opened here by file name and closes with the archive</param>
        private ZipStorer(Stream stream, ZipArchiveMode mode, bool ownsStream)
        {
            archive = new System.IO.Compression.ZipArchive(stream, mode, !ownsStream);
        }

        /// <summary>
        /// The comment argument is ignored in this stub, and in the Stream overload below, unlike
        /// ZipStorer, which writes it as the archive comment.
        /// </summary>
        public static ZipStorer Create(string filename, string comment)
        {
            return new ZipStorer(new FileStream(filename, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create, true);
        }

        public static ZipStorer Create(Stream stream, string comment)
        {
            return new ZipStorer(stream, ZipArchiveMode.Create, false);
        }

        public static ZipStorer Open(string filename, FileAccess access)
        {
            return new ZipStorer(new FileStream(filename, FileMode.Open, access), Mode(access), true);
        }

        public static ZipStorer Open(Stream stream, FileAccess access)
        {
            return new ZipStorer(stream, Mode(access), false);
        }

        private static ZipArchiveMode Mode(FileAccess access)
        {
            return (access == FileAccess.Read) ? ZipArchiveMode.Read : ZipArchiveMode.Update;
        }

        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            using (FileStream source = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            {
                AddStream(method, filenameInZip, source, File.GetLastWriteTime(pathname), comment);
            }
        }

        /// <summary>
        /// Zip names use '/' whatever the system's separator is.
        /// </summary>
        public void AddStream(Compression method, string filenameInZip, Stream source, DateTime modTime, string comment)
        {
            // The method and comment arguments are ignored in this stub, so every entry is
            // deflated at Optimal level and carries no comment, unlike ZipStorer, which stores or
            // deflates as the method asks and writes the entry comment.
            ZipArchiveEntry entry = archive.CreateEntry(filenameInZip.Replace('\\', '/'), CompressionLevel.Optimal);
            entry.LastWriteTime = modTime;
            using (Stream target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> result = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                ZipFileEntry zfe = new ZipFileEntry();
                zfe.FilenameInZip = entry.FullName;
                zfe.FileSize = entry.Length;
                zfe.ModifyTime = entry.LastWriteTime.DateTime;
                result.Add(zfe);
            }
            return result;
        }

        /// <summary>
        /// Creates the folders of filename first; a folder entry only creates its folder.
        /// </summary>
        public bool ExtractFile(ZipFileEntry zfe, string filename)
        {
            if (zfe.FilenameInZip.EndsWith("/"))
            {
                Directory.CreateDirectory(filename);
                return true;
            }
            string directory = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (FileStream target = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                return ExtractFile(zfe, target);
            }
        }

        public bool ExtractFile(ZipFileEntry zfe, Stream stream)
        {
            ZipArchiveEntry entry = archive.GetEntry(zfe.FilenameInZip);
            if (entry == null)
            {
                return false;
            }
            using (Stream source = entry.Open())
            {
                source.CopyTo(stream);
            }
            return true;
        }

        public void Close()
        {
            archive.Dispose();
        }
    }
}
