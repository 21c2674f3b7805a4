/*
 * Attaches a disk folder under the element in "Base" and fills it with directory contents. Open or
 * BeginOpen builds a DiskFolder from Name and Directory, adds it as a child and puts it in "Base",
 * where a later AddDirectory step expects to find it.
 */
using Prisatro.Data;
using System;
using Prisatro.Data.Files;


namespace Prisatro.Job
{
   public class GenericFolderJob: IJobHandler
   {
      public GenericFolderJob()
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
            case "Open":
            case "BeginOpen":
            {
               if (!(attributes["Name"] is string))
                  throw new JobException("GenericFolderJob-Open-Name is not String");

               DataElement parent = attributes.GetObject<DataElement>("Base");

               DiskFolder folder = new DiskFolder(attributes.GetString("Name"), attributes.GetString("Directory"), null, parent);
               parent.AddChild(folder);

               attributes["Base"] = folder;
            }
            break;


            // Nothing is released here; the folder stays attached to its parent.
            case "EndOpen":
            break;

            case "AddDirectory":
               {
                  if (!(attributes["Path"] is string)) throw new JobException("GenericFolder-Search-Directory is not String");

                  DiskFolder folder = attributes.GetObject<DiskFolder>("Base");

                  // Only Path is checked to be a string; Pattern and Recursive are passed on as
                  // read.
                  folder.AddDirectory(attributes.GetString("Path"), attributes.GetString("Pattern"), attributes.GetBoolean("Recursive"));
               }
               break;

               default: throw new NotImplementedException();
         }
      }
   }
}
