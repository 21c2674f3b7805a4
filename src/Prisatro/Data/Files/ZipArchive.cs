/*
 * Treats the parent element's stream as a ZIP archive through ZipStorer. Create starts a new
 * archive on it, Open reads an existing one and can list its entries as ZipFile children, and
 * Close finishes it. Files are added from IDataFile elements that are also IDataStream. Each one
 * is opened, copied in with Deflate and closed, under a name given by the caller, the file name,
 * or a path relative to a DiskFolder. Create or Open must run first, since every other member uses
 * zipStorer.
 */
using System;
using System.IO;
using Prisatro.Tools;

namespace Prisatro.Data.Files
{
    /// <summary>
    /// Архив ZIP
    /// </summary>
    public class ZipArchive : DataElement
    {
        /// <summary>
        /// Null until Create or Open has run.
        /// </summary>
        protected ZipStorer zipStorer;

        public ZipArchive(string name, IDataElement parentFile)
            : base(name, null, parentFile)
        {
        }

        protected IDataStream ParentStream
        {
            get { return parent as IDataStream; }
        }

        internal ZipStorer ZipStorer
        {
            get { return this.zipStorer; }
        }

        public void Create()
        {
            zipStorer = ZipStorer.Create(this.ParentStream.Stream, "");
        }

        public void Open(bool append, bool loadCentralDirectory)
        {
            zipStorer = ZipStorer.Open(this.ParentStream.Stream, append ? (FileAccess.ReadWrite) : (FileAccess.Read));

            // Заполняем коллекцию файлов
            if (loadCentralDirectory)
            {
                // Each central directory entry becomes a ZipFile child that keeps the entry record
                // for later extraction.
                foreach (ZipStorer.ZipFileEntry entry in zipStorer.ReadCentralDir())
                {
                    ZipFile file = new ZipFile(null, entry, null, this);
                    this.AddChild(file);
                }
            }
        }

        /// <summary>
        /// This method and the other extract methods turn a false result from ExtractFile into an
        /// exception.
        /// </summary>
        public void ExtractToStream(ZipFile zipFile, Stream stream)
        {
            if (!zipStorer.ExtractFile(zipFile.ZipFileEntry, stream))
            {
                throw new Exception("Extract failed");
            }
        }

        /// <summary>
        /// targetPath is used as given, without the containment check that ExtractToDirectory and
        /// ExtractAll apply.
        /// </summary>
        public void ExtractToPath(ZipFile zipFile, string targetPath)
        {
            if (!zipStorer.ExtractFile(zipFile.ZipFileEntry, targetPath))
            {
                throw new Exception("Extract failed");
            }
        }

        public void ExtractToDirectory(ZipFile zipFile, string targetDirectory)
        {
            string path = GetExtractPath(targetDirectory, zipFile.ZipFileEntry.FilenameInZip);
            if (!zipStorer.ExtractFile(zipFile.ZipFileEntry, path))
            {
                throw new Exception("Extract failed");
            }
        }

        /// <summary>
        /// Извлечение всех файлов архива в директорию
        /// </summary>
        /// <param name="targetDirectory"></param>
        public void ExtractAll(string targetDirectory)
        {
            // The central directory is read again rather than taken from the ZipFile children, so
            // this works whether or not Open loaded them. The first failing entry stops extraction
            // and leaves the files already written in place.
            foreach (ZipStorer.ZipFileEntry entry in zipStorer.ReadCentralDir())
            {
                string path = GetExtractPath(targetDirectory, entry.FilenameInZip);
                if (!zipStorer.ExtractFile(entry, path))
                {
                    throw new Exception("Extract failed");
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator before the prefix
        /// test, so a sibling such as out2 is not taken for out. Example: target out with entry
        /// sub/a.txt gives the full path of out\sub\a.txt, while entry ../x.txt resolves beside out
        /// and throws IOException. An empty target means the current directory.
        /// </summary>
        private static string GetExtractPath(string targetDirectory, string filenameInZip)
        {
            string path = Path.GetFullPath(Path.Combine(targetDirectory, filenameInZip));
            string basePath = Path.GetFullPath(targetDirectory.Length == 0 ? "." : targetDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Entry is outside the target directory: " + filenameInZip);
            }
            return path;
        }

        /// <summary>
        /// Добавление файла принудительно с указанием полного имени
        /// </summary>
        /// <param name="file"></param>
        /// <param name="nameInZip"></param>
        public void AddFile(IDataFile file, string nameInZip)
        {
            if (nameInZip == null)
            {
                throw new ArgumentNullException("nameInZip");
            }

            // The file's stream is open only for the copy, and LastWriteTime becomes the entry
            // time, so a file whose LastWriteTime throws, such as MemoryFile, can't be added.
            if (file is IDataStream)
            {
                IDataStream stream = file as IDataStream;
                stream.Open();
                zipStorer.AddStream(ZipStorer.Compression.Deflate, nameInZip, stream.Stream, file.LastWriteTime, null);
                stream.Close();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Добавление файла
        /// </summary>
        /// <param name="file"></param>
        public void AddFile(IDataFile file)
        {
            // The entry gets the bare file name, with no folder part.
            this.AddFile(file, file.FileName);
        }

        /// <summary>
        /// The entry name is relative to the folder above the file's parent, so it keeps the parent
        /// folder's name. Example: C:\d\docs\a.txt under folder C:\d\docs gives docs\a.txt.
        /// </summary>
        public void AddFileFromFolder(IDataFile file)
        {
            DiskFolder parentFolder = file.Parent as DiskFolder;
            if (parentFolder == null)
            {
                throw new InvalidOperationException("Parent is not DiskFolder");
            }

            string nameInZip = DiskFolder.GetRelativePath(parentFolder.UpperPath, file.FullPath);
            if (file is IDataStream)
            {
                IDataStream stream = file as IDataStream;
                stream.Open();
                zipStorer.AddStream(ZipStorer.Compression.Deflate, nameInZip, stream.Stream, file.LastWriteTime, null);
                stream.Close();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The name is relative to the parent folder itself, so the same file gives just a.txt.
        /// </summary>
        public void AddFileFromSubFolder(IDataFile file)
        {
            DiskFolder parentFolder = file.Parent as DiskFolder;
            if (parentFolder == null)
            {
                throw new InvalidOperationException("Parent is not DiskFolder");
            }

            string nameInZip = DiskFolder.GetRelativePath(parentFolder.FullPath, file.FullPath);
            if (file is IDataStream)
            {
                IDataStream stream = file as IDataStream;
                stream.Open();
                zipStorer.AddStream(ZipStorer.Compression.Deflate, nameInZip, stream.Stream, file.LastWriteTime, null);
                stream.Close();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Рекурсивная функция добавления в архив
        /// </summary>
        /// <param name="zip"></param>
        /// <param name="basePath"></param>
        /// <param name="baseElement"></param>
        private void AddRecursive(ZipStorer zip, string basePath, IDataElement baseElement)
        {
            // DiskFolder children are walked with the same basePath, so nested files keep their
            // whole relative path; children that are neither folders nor files are skipped. Only
            // elements already added to the tree are archived, and the disk is not scanned here.
            foreach (IDataElement child in baseElement.Children)
            {
                if (child is DiskFolder)
                {
                    AddRecursive(zip, basePath, child);
                }
                else if (child is IDataFile)
                {
                    IDataFile file = child as IDataFile;
                    string nameInZip = DiskFolder.GetRelativePath(basePath, file.FullPath);

                    if (file is IDataStream)
                    {
                        IDataStream stream = file as IDataStream;
                        stream.Open();
                        zip.AddStream(ZipStorer.Compression.Deflate, nameInZip, stream.Stream, file.LastWriteTime, null);
                        stream.Close();
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
            }
        }

        /// <summary>
        /// Entry names include the folder's own name: C:\d\docs\x\a.txt becomes docs\x\a.txt, where
        /// AddSubFolder gives x\a.txt.
        /// </summary>
        public void AddFolder(DiskFolder folder)
        {
            AddRecursive(this.zipStorer, folder.UpperPath, folder);
        }

        public void AddSubFolder(DiskFolder folder)
        {
            AddRecursive(this.zipStorer, folder.FullPath, folder);
        }

        public void Close()
        {
            this.zipStorer.Close();
        }
    }
}
