/*
 * Represents a directory on disk as a data element whose children are DiskFile and DiskFolder
 * elements found by searching it. AddDirectory, SearchFolders and SearchFiles read the file system
 * and append new children to this element. GetRelativePath turns an absolute path into one
 * relative to a base folder, and ZipArchive uses it to name archive entries.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Prisatro.Data.Files
{
    /// <summary>
    /// Класс папки на диске.
    /// </summary>
    public class DiskFolder : DataElement
    {
        public DiskFolder(string name, string path, string[] attributeNames, DataElement parentElement)
            : base(name, attributeNames, parentElement)
        {
            dirInfo = new DirectoryInfo(path);
        }

        public DiskFolder(string name, DirectoryInfo dirInfo, string[] attributeNames, DataElement parentElement)
            : base(name, attributeNames, parentElement)
        {
            this.dirInfo = dirInfo;
        }

        /// <summary>
        /// The copy shares the same DirectoryInfo object.
        /// </summary>
        public DiskFolder(DiskFolder gFolder) : base(gFolder)
        {
            this.dirInfo = gFolder.dirInfo;
        }

        #region Свойства

        protected DirectoryInfo dirInfo;

        public virtual string FullPath
        {
            get { return dirInfo.FullName; }
        }

        public virtual string DirectoryName
        {
            get { return dirInfo.Name; }
        }

        /// <summary>
        /// Refreshed on each read, so the answer follows the disk.
        /// </summary>
        public virtual bool Exists
        {
            get
            {
                dirInfo.Refresh();
                return dirInfo.Exists;
            }
        }

        /// <summary>
        /// Full path of the directory that contains this one; ZipArchive uses it as the base when a
        /// folder is archived together with its own name.
        /// </summary>
        public virtual string UpperPath
        {
            get { return dirInfo.Parent.FullName; }
        }

        #endregion

        public override List<DataAttribute> GetAttributes()
        {
            List<DataAttribute> result = base.GetAttributes();

            result.Add(new DataAttribute("FullPath", this.FullPath));
            result.Add(new DataAttribute("DirectoryName", this.DirectoryName));

            return result;
        }

        #region filesystem

        /// <summary>
        /// Backslashes become slashes and a trailing slash is added so that Uri treats the base as
        /// a folder; without it the last segment would be dropped as if it were a file name.
        /// Example: base C:\data\in and full path C:\data\in\sub\a.txt give sub\a.txt on Windows.
        /// fullPath must be absolute, or new Uri throws.
        /// </summary>
        public static string GetRelativePath(string basePath, string fullPath)
        {
            basePath = basePath.Replace('\\', '/');
            if (!basePath.EndsWith("/"))
            {
                basePath += "/";
            }

            Uri b = new Uri(basePath);
            Uri f = new Uri(fullPath);
            // Every escape that MakeRelativeUri puts in is undone.
            return Uri.UnescapeDataString(b.MakeRelativeUri(f).ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Рекурсивно добавляет файлы в коллекцию
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="pattern"></param>
        /// <param name="recursive"></param>
        private void AddDirectory(DirectoryInfo directory, string pattern, bool recursive)
        {
            // Subfolders are walked first, depth first, so their files are added before this
            // folder's own, and every file becomes a direct child of this element with no folder
            // level in between.
            if (recursive)
            {
                // Дабавляем файлы в дочерних директориях
                foreach (DirectoryInfo child in directory.GetDirectories())
                {
                    AddDirectory(child, pattern, recursive);
                }
            }

            // Добавляем файлы в дирректории
            if (pattern != null)
            {
                // A null pattern lists every file in the folder.
                foreach (FileInfo file in directory.GetFiles(pattern))
                {
                    this.AddChild(new DiskFile(null, file, null, this));
                }
            }
            else
            {
                foreach (FileInfo file in directory.GetFiles())
                {
                    this.AddChild(new DiskFile(null, file, null, this));
                }
            }
        }

        /// <summary>
        /// path is combined with this folder's path, so an absolute path replaces it; a folder that
        /// does not exist is skipped without error.
        /// </summary>
        public virtual void AddDirectory(string path, string pattern, bool recursive)
        {
            DirectoryInfo info = new DirectoryInfo(Path.Combine(this.FullPath, path));
            if (info.Exists)
            {
                this.AddDirectory(info, pattern, recursive);
            }
        }

        /// <summary>
        /// Only direct subfolders that match pattern are added, at most limit of them. The counter
        /// is checked after each add, so a limit of 0 or less still adds the first match.
        /// </summary>
        public virtual void SearchFolders(string pattern, int limit)
        {
            int q = 0;
            foreach (DirectoryInfo dir in dirInfo.GetDirectories(pattern))
            {
                DiskFolder folder = new DiskFolder(null, dir, null, this);
                this.AddChild(folder);

                if ((++q) >= limit)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// All matches are listed before the loop, and then at most limit of them become children;
        /// as in SearchFolders, a limit below 1 still adds the first one. With recursive set, files
        /// from nested folders are added directly under this element.
        /// </summary>
        public virtual void SearchFiles(string pattern, bool recursive, int limit)
        {
            int q = 0;
            List<FileInfo> files = new List<FileInfo>(dirInfo.GetFiles(pattern, recursive ? (SearchOption.AllDirectories) : (SearchOption.TopDirectoryOnly)));
            foreach (FileInfo file in files)
            {
                DiskFile df = new DiskFile(null, file, null, this);
                this.AddChild(df);

                if ((++q) >= limit)
                {
                    return;
                }
            }
        }

        #endregion
    }
}
