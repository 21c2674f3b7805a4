/*
 * Handles job steps for plain files: opening or creating a file stream under the element in
 * "Base", closing it, deleting a file, and storing a CRC-32 checksum on it. Begin steps leave the
 * opened or created stream in "Base". Later End, Close and Crc32 steps run with the same
 * attributes therefore act on that stream rather than on the parent folder. Unknown names throw
 * NotImplementedException carrying the name.
 */
using Prisatro.Data;
using System;
using Prisatro.Data.Files;
using Prisatro.Tools;
using System.IO;
using System.Xml.XPath;


namespace Prisatro.Job
{
   public class GenericFileJob: IJobHandler
   {
      public GenericFileJob()
      {
      }

      public bool CanExecuteJob(string name, JobAttributes attributes)
      {
         return true;
      }

      public void ExecuteJob(string name, JobAttributes attributes)
      {
         switch (name)
         {
            case "BeginOpen":
            {
               DataElement folder = attributes.GetObject<DataElement>("Base");
               // If "Base" is already a stream, it is simply reopened; otherwise "Base" is treated
               // as a folder, and a new disk file is built under it from Name and Path.
               IDataStream file = folder as IDataStream;

               if (file == null)
               {
                  if (!(attributes["Name"] is string))
                     throw new JobException("GenericFileJob-Create-Name is not String");

                  if (!(attributes["Path"] is string))
                     throw new JobException("GenericFileJob-Create-Path is not String");

                  file = new DiskFile(attributes.GetString("Name"), attributes.GetString("Path"), null, folder);
                  folder.AddChild(file);
               }

               file.Open();

               attributes["Base"] = file;
            }
            break;

            case "BeginCreate":
            {
               if (!(attributes["Name"] is string))
                  throw new JobException("GenericFileJob-Create-Name is not String");

               if (!(attributes["Path"] is string))
                  throw new JobException("GenericFileJob-Create-Path is not String");

               string path=attributes.GetString("Path","Memory");
               DataElement folder = attributes.GetObject<DataElement>("Base");

               IDataStream file;
               // A Path of exactly "Memory" selects an in-memory file with an empty path; any
               // other string is used as a disk path.
               if (path=="Memory")
                  file = new MemoryFile(attributes.GetString("Name"), "", null, folder);
               else
                  file = new DiskFile(attributes.GetString("Name"), path, null,folder);

               file.Create();
               
               folder.AddChild(file);
               
               attributes["Base"] = file;
            }
            break;

            case "EndOpen":
            case "EndCreate":
            case "Close":
            {
               // All three names only close the stream that a Begin step stored in "Base".
               IDataStream file = attributes.GetObject<IDataStream>("Base");

               file.Close();
            }
            break;

             case "Delete":
                {
                    // A file object in "Base" takes priority; where "Base" holds no file, the
                    // path is deleted.
                    object baseObject = attributes["Base"];
                    if (baseObject is XPathNavigator)
                    {
                        // A navigator is unwrapped to the object it points at, so the file test
                        // below checks the underlying element.
                        baseObject = ((XPathNavigator)baseObject).UnderlyingObject;
                    }
                    if (baseObject is IDataFile)
                    {
                        IDataFile file = attributes.GetObject<IDataFile>("Base");
                        file.Delete();
                    }
                    else if (attributes["Path"] is string)
                    {
                        File.Delete(attributes.GetString("Path"));
                    }
                    else
                    {
                        throw new JobException("GenericFileJob-Delete-Path is not String");
                    }
                }
                break;

             case "Crc32":
                {
                    IDataStream file = attributes.GetObject<IDataStream>("Base");

                    Stream stream = file.Stream;

                    // Rewinding first makes the checksum cover the whole stream whatever the
                    // current position, and the second seek leaves the stream at its start for
                    // whatever reads it next.
                    stream.Seek(0, SeekOrigin.Begin);
                    uint crc32 = CRC32.Default.GetFromStream(stream);
                    stream.Seek(0, SeekOrigin.Begin);

                    file.SetAttribute("Crc32", crc32);
                }
                break;

            default: throw new NotImplementedException(name);
         }
      }
   }
}
