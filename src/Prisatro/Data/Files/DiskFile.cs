/*
 * Wraps one file path on disk as a data element that reports its path, name and size as attributes
 * and gives one stream at a time over its contents. Create makes or overwrites the file for
 * writing, Open opens it for reading, and Close releases whichever was opened. A second Create or
 * Open before Close throws. Exists and Delete refresh the FileInfo first so they see the disk's
 * current state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Prisatro.Data.Files
{
    /// <summary>
    /// Класс файла на диске
    /// </summary>
    public class DiskFile : DataElement, IDataFile
    {
        #region Конструкторы

        /// <summary>
        /// Конструктор файла
        /// </summary>
        /// <param name="name"></param>
        /// <param name="fullName"></param>
        /// <param name="attributeNames"></param>
        /// <param name="parentElement"></param>
        public DiskFile(string name, string fullName, string[] attributeNames, DataElement parentElement)
            : base(name, attributeNames, parentElement)
        {
            fileInfo = new FileInfo(fullName);
        }

        /// <summary>
        /// Конструктор файла
        /// </summary>
        /// <param name="name"></param>
        /// <param name="info"></param>
        /// <param name="attributeNames"></param>
        /// <param name="parentElement"></param>
        public DiskFile(string name, FileInfo info, string[] attributeNames, DataElement parentElement)
            : base(name, attributeNames, parentElement)
        {
            fileInfo = info;
        }

        #endregion

        /// <summary>
        /// FileInfo caches what it reads from disk, so its values go stale until Refresh is called.
        /// </summary>
        protected FileInfo fileInfo;

        #region Свойства IDataFile

        public virtual string FullPath
        {
            get { return fileInfo.FullName; }
        }

        public virtual string FileName
        {
            get { return fileInfo.Name; }
        }

        /// <summary>
        /// A path that names a directory counts as existing, although FileInfo.Exists is false for
        /// directories.
        /// </summary>
        public virtual bool Exists
        {
            get
            {
                // Директория не имеет размера
                if (Directory.Exists(fileInfo.FullName))
                {
                    return true;
                }

                // Обновление свойств FileInfo
                fileInfo.Refresh();
                return fileInfo.Exists;
            }
        }

        /// <summary>
        /// A directory gives 0 and a missing file -1. Unlike Exists, nothing is refreshed here, so
        /// the answer reflects the last time the FileInfo read the disk.
        /// </summary>
        public virtual long Size
        {
            get
            {
                // Директория не имеет размера
                if (Directory.Exists(fileInfo.FullName))
                {
                    return 0;
                }

                if (fileInfo.Exists)
                {
                    return fileInfo.Length;
                }

                return -1;
            }
        }

        public virtual DateTime CreationTime
        {
            get { return fileInfo.CreationTime; }
        }

        public virtual DateTime LastWriteTime
        {
            get { return fileInfo.LastWriteTime; }
        }

        #endregion

        #region Свойства IDataStream

        private Stream stream;

        public virtual Stream Stream
        {
            get { return stream; }
        }

        /// <summary>
        /// Length of the open stream, or -1 while closed; Size reads the file on disk instead.
        /// </summary>
        public virtual long Length
        {
            get { return (stream != null) ? (stream.Length) : (-1); }
        }

        #endregion

        #region Свойства DataElement

        /// <summary>
        /// FullPath, FileName and Size are appended to the base attributes on every call, and Size
        /// queries the file system each time.
        /// </summary>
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
            // A missing file is skipped silently; Exists is refreshed first.
            fileInfo.Refresh();
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
                return;
            }
        }

        public void Create()
        {
            if (stream != null)
            {
                throw new InvalidOperationException("Stream already opened");
            }

            // FileInfo.Create makes the file or empties an existing one, so earlier content is
            // lost.
            stream = fileInfo.Create();
        }

        public void Open()
        {
            if (stream != null)
            {
                throw new InvalidOperationException("Stream already opened");
            }

            // OpenRead gives a read-only stream; writing requires Create.
            stream = fileInfo.OpenRead();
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
