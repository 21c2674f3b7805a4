/*
 * Represents one entry of a ZipArchive parent as a read-only file element whose path, name, size
 * and time come from the entry record. Open extracts the whole entry into a MemoryStream through
 * the parent archive and rewinds it, so Stream then reads the uncompressed content. Close discards
 * that copy. Create and Delete always throw, and the parent must be a ZipArchive that has been
 * opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Prisatro.Tools;

namespace Prisatro.Data.Files
{
    /// <summary>
    /// Файл в архиве ZIP
    /// </summary>
    public class ZipFile : DataElement, IDataFile
    {
        public ZipFile(string name, Prisatro.Tools.ZipStorer.ZipFileEntry zfe, string[] attributeNames, ZipArchive parentElement)
            : base(name, attributeNames, parentElement)
        {
            this.zfe = zfe;
        }

        #region Свойства

        public ZipArchive ParentZip
        {
            get { return parent as ZipArchive; }
        }

        private readonly ZipStorer.ZipFileEntry zfe;

        public ZipStorer.ZipFileEntry ZipFileEntry
        {
            get { return zfe; }
        }

        /// <summary>
        /// Example: entry dir/a.txt gives #dir\a.txt.
        /// </summary>
        public virtual string FullPath
        {
            get { return "#" + zfe.FilenameInZip.Replace('/', '\\'); }
        }

        public virtual string FileName
        {
            get { return Path.GetFileName(zfe.FilenameInZip); }
        }

        public virtual bool Exists
        {
            // The entry comes from the archive's central directory, so it exists.
            get { return true; }
        }

        /// <summary>
        /// The uncompressed size recorded in the entry, available without extracting.
        /// </summary>
        public virtual long Size
        {
            get { return zfe.FileSize; }
        }

        /// <summary>
        /// The entry holds a single time, so creation and last write report the same value.
        /// </summary>
        public virtual DateTime CreationTime
        {
            get { return zfe.ModifyTime; }
        }

        public virtual DateTime LastWriteTime
        {
            get { return zfe.ModifyTime; }
        }

        #endregion

        #region Свойства IDataStream

        private Stream stream;

        public virtual Stream Stream
        {
            get { return this.stream; }
        }

        /// <summary>
        /// Length of the extracted copy, or -1 while closed.
        /// </summary>
        public virtual long Length
        {
            get { return (stream != null) ? (stream.Length) : (-1); }
        }

        #endregion

        #region Свойства DataElement

        public override List<DataAttribute> GetAttributes()
        {
            List<DataAttribute> result = base.GetAttributes();

            result.Add(new DataAttribute("FullPath", this.FullPath));
            result.Add(new DataAttribute("FileName", this.FileName));
            result.Add(new DataAttribute("Size", this.Size));

            return result;
        }

        #endregion

        public void Delete()
        {
            throw new InvalidOperationException("Delete");
        }

        /// <summary>
        /// Entries can't be written; the first check only gives a different message when a stream
        /// is already open.
        /// </summary>
        public void Create()
        {
            if (stream != null)
            {
                throw new InvalidOperationException("Stream already opened");
            }

            throw new InvalidOperationException();
        }

        public void Open()
        {
            if (this.stream != null)
            {
                throw new InvalidOperationException("Stream already opened");
            }

            // The entry is decompressed in full into memory before any read, so memory use follows
            // the entry's size; the seek back to 0 is needed because extraction leaves the
            // position at the end.
            stream = new MemoryStream();
            this.ParentZip.ExtractToStream(this, this.stream);
            stream.Seek(0, SeekOrigin.Begin);
        }

        public void Close()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }
    }
}
