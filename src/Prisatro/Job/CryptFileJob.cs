/*
 * Runs the job steps that open or create an encrypted file under a parent element and later close
 * it. A Begin step reads the cache path, algorithm and name from the attributes, builds a
 * CryptFile under the element in "Base", opens or creates it, adds it as a child and then replaces
 * "Base" with it. The matching End step, run with the same attributes, therefore finds the file in
 * "Base" and closes it.
 */
using Prisatro.Data;
using Prisatro.Data.Files;
using Prisatro.Tools;
using System;


namespace Prisatro.Job
{
   public class CryptFileJob: IJobHandler
   {
      public CryptFileJob()
      {
      }

      /// <summary>
      /// Accepts every job name, but only the four names handled in ExecuteJob do any work; any
      /// other name reaches the default branch there and throws NotImplementedException.
      /// </summary>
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
               string cachePath = attributes.GetString("CachePath");
               Prisatro.Data.IDataElement folder = attributes.GetObject<IDataElement>("Base");
               // CryptAlgorithm.NotSet is passed as the fallback value for the Algorithm
               // attribute.
               CryptAlgorithm algorithm = attributes.GetEnum("Algorithm", CryptAlgorithm.NotSet);
               bool inverse = attributes.GetBoolean("Inverse");
               string fileName = attributes.GetString("Name");
               CryptFile cryptFile = new CryptFile(fileName, folder, algorithm, inverse, cachePath);
               cryptFile.Open();
               folder.AddChild(cryptFile);
               attributes["Base"] = cryptFile;
            }
            break;

            case "EndOpen":
            {
               CryptFile cryptFile = attributes.GetObject<CryptFile>("Base");

               cryptFile.Close();
            }
            break;

            case "BeginCreate":
            {
               string cachePath = attributes.GetString("CachePath");
               Prisatro.Data.IDataElement folder = attributes.GetObject<IDataElement>("Base");
               CryptAlgorithm algorithm = attributes.GetEnum("Algorithm", CryptAlgorithm.NotSet);
               string fileName = attributes.GetString("Name");
               // Create always passes false for the inverse flag; only BeginOpen reads Inverse
               // from the attributes.
               CryptFile cryptFile = new CryptFile(fileName, folder, algorithm, false, cachePath);
               cryptFile.Create();
               folder.AddChild(cryptFile);
               attributes["Base"] = cryptFile;
            }
            break;

            case "EndCreate":
            {
               CryptFile cryptFile = attributes.GetObject<CryptFile>("Base");

               cryptFile.Close();
            }
            break;

            default: throw new NotImplementedException();
         }
      }
   }
}
