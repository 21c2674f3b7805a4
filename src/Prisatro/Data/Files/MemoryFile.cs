using System;
using System.Collections.Generic;
using System.IO;

namespace Prisatro.Data.Files
{
    /// <summary>
    /// Файл создаваемый в памяти
    /// 
    /// может читаться или создаваться полностью в памяти, при этом ограничен памятью машины
    /// Создается при помощи выделения памяти сразу, вариант использовать поток сразу
    /// </summary>
    public class MemoryFile : DataElement, IDataFile
    {
        public MemoryFile(string name, string fullpath, byte[] content, DataElement parentElement)
            : base(name, null, parentElement)
        {
            this.fullPath = fullpath;
            this.openedForReading = false;
            this.openedForWriting = false;
            this.memoryStream = new MemoryStream();

            if (content != null)
            {
                memoryStream.Write(content, 0, content.Length);
            }
        }

        #region Свойства IDataFile

        private string fullPath;

        public virtual string FullPath
        {
            // A leading # marks paths that do not point to disk.
            get { return "#" + fullPath; }
        }

        public virtual string FileName
        {
            get { return Path.GetFileName(fullPath); }
        }

        public virtual bool Exists
        {
            get { return false; }
        }

        public virtual long Size
        {
            // ToArray copies the whole buffer each time, and it works even after the stream is
            // closed.
            get { return this.memoryStream.ToArray().Length; }
        }

        public virtual DateTime CreationTime
        {
            get { throw new InvalidOperationException("CreationTime"); }
        }

        public virtual DateTime LastWriteTime
        {
            get { throw new InvalidOperationException("CreationTime"); }
        }

        #endregion

        #region Свойства IDataStream

        private bool openedForReading;
        private bool openedForWriting;
        private MemoryStream memoryStream;

        public virtual Stream Stream
        {
            get 
            {
                if (openedForReading || openedForWriting)
                {
                    return memoryStream;
                }
                return null;
            }
        }

        public virtual long Length
        {
            get { return (this.Stream != null) ? (this.Stream.Length) : (-1); }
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

        public void Create()
        {
            if (openedForReading == true)
            {
                throw new InvalidOperationException("Opened for reading");
            }

            // The first Create on the file's own writable stream only marks the file as writable;
            // existing content stays and writing starts at the current position.
            if (openedForWriting == false && memoryStream.CanWrite)
            {
                // Открываем стрим для записи
                // Записываем нового в старый
                openedForWriting = true;
                return;
            }

            // A second Create is accepted only after the previous stream was closed, which clears
            // CanWrite.
            if (memoryStream.CanWrite)
            {
                throw new InvalidOperationException("Still opened for writing");
            }

            memoryStream.Flush();
            byte[] buffer = memoryStream.ToArray();

            // The closed stream's bytes are copied into a new writable stream, leaving the
            // position at the end so new data is appended.
            memoryStream = new MemoryStream();
            memoryStream.Write(buffer, 0, buffer.Length);
            openedForWriting = true;
        }

        public void Open()
        {
            if (openedForWriting)
            {
                // Switching to reading requires the writer to have closed the stream first.
                if (memoryStream.CanWrite)
                {
                    throw new InvalidOperationException("Opened for writing");
                }

                // Если закрыли
                openedForWriting = false;
            }

            if (openedForReading == false)
            {
                openedForReading = true;

                // Делаем стрим один, для записи и для чтения
                // И он вернется в Stream
                memoryStream.Flush();
                // ToArray still works after Close, so the snapshot is taken from the closed
                // stream.
                memoryStream.Close();

                byte[] buffer = memoryStream.ToArray();
                // The read stream is not writable, so later writes must go through Create.
                memoryStream = new MemoryStream(buffer, false);
            }
        }

        public void Close()
        {
            if (memoryStream != null)
            {
                // The stream is kept but closed, so Stream stays non-null while writing is marked;
                // a closed read ends reading, so the next Open reads again.
                this.memoryStream.Close();
                openedForReading = false;
            }
        }
    }
}
