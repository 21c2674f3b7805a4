/*
 * Drives ZipArchive objects through named job steps that share state in JobAttributes. BeginOpen
 * and BeginCreate build an archive from the Name attribute, attach it as a child of the current
 * Base element and make it the new Base. The following steps, ExtractAll and the Add steps, read
 * it back from Base, and the matching EndOpen or EndCreate closes it. Extract differs: its Base
 * must be a ZipFile entry, whose ParentZip does the work.
 */
#region Using

using System;
using System.IO;
using System.Text;

using Prisatro.Job;
using Prisatro.Data;
using Prisatro.Data.Files;

#endregion

namespace Prisatro.Job
{
    public class ZipArchiveJob : IJobHandler
    {
        #region Constructor / Destructor

        public ZipArchiveJob()
        {

        }

        #endregion

        #region Interface

        /// <summary>
        /// Returns true for any name; unknown names are rejected only by ExecuteJob.
        /// </summary>
        public bool CanExecuteJob(string name, JobAttributes attributes)
        {
            return true;
        }

        public void ExecuteJob(string name, JobAttributes attributes)
        {
            ZipArchive              zipArchive;
            IDataElement            dataElement;
            ZipFile                 zipFile;
            string                  targetDirectory;
            string                  targetPath;
            DiskFolder              folder;
            DiskFolder              subfolder;
            DiskFile                file;

            switch (name)
            {
                case "BeginOpen":
                    dataElement = attributes.GetObject<IDataElement>("Base", null);
                    zipArchive = new ZipArchive(attributes.GetString("Name", null), dataElement);
                    // LoadCentralDirectory defaults to false when the attribute is absent. The
                    // archive is added to the tree only after Open returns, so a failed open
                    // leaves Base on the previous element.
                    zipArchive.Open(false, attributes.GetBoolean("LoadCentralDirectory", false));
                    dataElement.AddChild(zipArchive);
                    attributes["Base"] = zipArchive;
                    break;

                case "EndOpen":
                    // EndOpen and EndCreate run the same Close and leave Base on the archive.
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    zipArchive.Close();
                    break;

                case "Extract":
                    zipFile = attributes.GetObject<ZipFile>("Base", null);
                    // TargetDirectory wins over TargetPath when both are set; with neither, the
                    // step throws NotImplementedException.
                    if (attributes.ContainsKey("TargetDirectory"))
                    {
                        targetDirectory = attributes.GetString("TargetDirectory", null);
                        zipFile.ParentZip.ExtractToDirectory(zipFile, targetDirectory);
                    }
                    else if (attributes.ContainsKey("TargetPath"))
                    {
                        targetPath = attributes.GetString("TargetPath", null);
                        zipFile.ParentZip.ExtractToPath(zipFile, targetPath);
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                    break;

                case "ExtractAll":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    targetDirectory = attributes.GetString("TargetDirectory", null);
                    zipArchive.ExtractAll(targetDirectory);
                    break;

                case "BeginCreate":
                    dataElement = attributes.GetObject<IDataElement>("Base", null);
                    zipArchive = new ZipArchive(attributes.GetString("Name", null), dataElement);
                    zipArchive.Create();
                    dataElement.AddChild(zipArchive);
                    attributes["Base"] = zipArchive;
                    break;

                case "EndCreate":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    zipArchive.Close();
                    break;

                // The Add steps differ only in the ZipArchive method they call. AddFolder and
                // AddSubFolder read a DiskFolder from Folder, and the file steps read a DiskFile
                // from File.
                case "AddFolder":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    folder = attributes.GetObject<DiskFolder>("Folder", null);
                    zipArchive.AddFolder(folder);
                    break;

                case "AddSubFolder":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    subfolder = attributes.GetObject<DiskFolder>("Folder", null);
                    zipArchive.AddSubFolder(subfolder);
                    break;

                case "AddFile":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    file = attributes.GetObject<DiskFile>("File", null);
                    zipArchive.AddFile(file);
                    break;

                case "AddFileFromFolder":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    file = attributes.GetObject<DiskFile>("File", null);
                    zipArchive.AddFileFromFolder(file);
                    break;

                case "AddFileFromSubFolder":
                    zipArchive = attributes.GetObject<ZipArchive>("Base", null);
                    file = attributes.GetObject<DiskFile>("File", null);
                    zipArchive.AddFileFromSubFolder(file);
                    break;

                default:
                    // The step name becomes the exception message, which identifies the
                    // unsupported step.
                    throw new NotImplementedException(name);
            }
        }
        #endregion
    }
}
