/*
 * Presents the encrypted or decrypted form of its parent element's stream as a stream of its own,
 * using a Crypt built from the given algorithm. Without cachePath it wraps the parent stream
 * directly in a converting stream. With cachePath the whole content passes through a temporary
 * file at that path. Open converts the parent into the cache and reads the cache, while Create
 * writes the cache and Close converts it into the parent. The inverse flag swaps the directions,
 * and the parent must be an IDataStream whose Stream is available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Prisatro.Tools;

namespace Prisatro.Data.Files
{
    /// <summary>
    /// Зашифрованный файл
    /// </summary>
    public class CryptFile : DataElement, IDataStream
    {
        /// <summary>
        /// Built once from the given algorithm and reused by Create, Open and Close.
        /// </summary>
        private Prisatro.Tools.Crypt crypt;
        private bool inverse;
        private string cachePath;

        public CryptFile(string name, IDataElement parentFile, CryptAlgorithm algorithm, bool inverse, string cachePath)
            : base(name, null, parentFile)
        {
            crypt = new Crypt(algorithm, null);
            this.inverse = inverse;
            this.cachePath = cachePath;
        }

        /// <summary>
        /// Null when the parent is not an IDataStream, in which case Create and Open fail when they
        /// read its Stream.
        /// </summary>
        protected IDataStream ParentStream
        {
            get { return parent as IDataStream; }
        }

        private Stream writeStream;
        private Stream readStream;

        /// <summary>
        /// Open and Create both refuse to run while either stream is set, so at most one of them is
        /// non-null at a time.
        /// </summary>
        public Stream Stream
        {
            get 
            {
                if (readStream != null)
                {
                    return readStream;
                }
                if (writeStream != null)
                {
                    return writeStream;
                }
                return null;
            }
        }

        /// <summary>
        /// -1 while nothing is open; otherwise the length of whichever stream Stream returns.
        /// </summary>
        public virtual long Length
        {
            get { return (this.Stream != null) ? (this.Stream.Length) : (-1); }
        }

        /// <summary>
        /// Length is appended to the base attributes, so it reads -1 unless the file is open.
        /// </summary>
        public override List<DataAttribute> GetAttributes()
        {
            List<DataAttribute> result = base.GetAttributes();

            result.Add(new DataAttribute("Length", this.Length));

            return result;
        }

        public void Create()
        {
            if (readStream != null)
            {
                throw new InvalidOperationException("Stream already opened for read");
            }
            if (writeStream != null)
            {
                throw new InvalidOperationException("Stream already opened for write");
            }

            if (cachePath != null)
            {
                // Сначала сохраняем рядом
                // При закрытии открываем этот файл, начинаем его шифровать, и отправлять родителю
                this.writeStream = new FileStream(cachePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            }
            else
            {
                // Without a cache the writer is a converting stream over the parent stream, so
                // bytes written here reach the parent as they are transformed.
                if (inverse)
                {
                    this.writeStream = crypt.GetDecryptStream(this.ParentStream.Stream, false);
                }
                else
                {
                    this.writeStream = crypt.GetEncryptStream(this.ParentStream.Stream, false);
                }
            }
        }

        public void Open()
        {
            if (readStream != null)
            {
                throw new InvalidOperationException("Stream already opened for read");
            }
            if (writeStream != null)
            {
                throw new InvalidOperationException("Stream already opened for write");
            }

            if (cachePath != null)
            {
                // Сначала расшифровываем в кэш рядом
                using (FileStream cache = new FileStream(cachePath, FileMode.Create, FileAccess.Write))
                {
                    // The parent stream is disposed here, so the parent cannot be read again
                    // without reopening it. With inverse set, reading encrypts.
                    using (Stream source = this.ParentStream.Stream)
                    {
                        if (inverse)
                        {
                            crypt.Encrypt(source, cache);
                        }
                        else
                        {
                            crypt.Decrypt(source, cache);
                        }
                    }
                }

                // Создаем поток для чтения
                readStream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            else
            {
                if (inverse)
                {
                    this.readStream = crypt.GetEncryptStream(this.ParentStream.Stream, true);
                }
                else
                {
                    this.readStream = crypt.GetDecryptStream(this.ParentStream.Stream, false);
                }
            }
        }

        /// <summary>
        /// The read side is closed and its cache deleted first, then the write side. On the write
        /// side the cache is converted into the parent before the cache file is deleted, so the
        /// deletion happens only after conversion completes.
        /// </summary>
        public void Close()
        {
            if (readStream != null)
            {
                readStream.Close();
                readStream = null;

                if (cachePath != null)
                {
                    // The read cache holds the converted content and is removed once reading ends.
                    File.Delete(cachePath);
                }
            }
            if (writeStream != null)
            {
                writeStream.Close();
                writeStream = null;

                // Если записывали через кэш
                if (cachePath != null)
                {
                    // Выполняем шифрацию файла из кэша
                    using (FileStream cache = new FileStream(cachePath, FileMode.Open, FileAccess.Read))
                    {
                        // The parent's stream is disposed after encryption as well. With inverse
                        // set, writing decrypts.
                        using (Stream target = this.ParentStream.Stream)
                        {
                            if (inverse)
                            {
                                crypt.Decrypt(cache, target);
                            }
                            else
                            {
                                crypt.Encrypt(cache, target);
                            }
                        }
                    }

                    // И удаляем файл из кэша
                    File.Delete(cachePath);
                }
            }
        }
    }
}
