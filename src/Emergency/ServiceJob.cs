/*
 * Handles jobs for service elements: Open adds a Service child to the data element passed as
 * "Base", while Start and Stop act on the Service passed as "Base". CanExecuteJob accepts every
 * job, so unknown names only fail here with NotImplementedException.
 */
using System;
using System.Text;
using Prisatro.Job;
using Prisatro.Data;

namespace Emergency
{
    public class ServiceJob : IJobHandler
    {
        public ServiceJob()
        {
        }

        #region IJobHandler Members

        public bool CanExecuteJob(string name, Prisatro.Job.JobAttributes attributes)
        {
            return true;
        }

        public void ExecuteJob(string name, Prisatro.Job.JobAttributes attributes)
        {
            switch (name)
            {
                case "Open":
                    // The "Name" attribute must be a string; "Base" must be the parent element
                    // that receives the new service.
                    if (attributes["Name"] as string == null)
                    {
                        throw new JobException("GenericFolderJob-Open-Name is not String");
                    }
                    else
                    {
                        DataElement parent = attributes.GetObject<DataElement>("Base");
                        Service service = new Service(attributes.GetString("Name"), null, parent);
                        parent.AddChild(service);
                    }
                    break;

                case "Start":
                    // For Start and Stop, "Base" is the Service itself, not its parent.
                    Service servicestart = attributes.GetObject<Service>("Base");
                    servicestart.Start();
                    break;

                case "Stop":
                    Service servicestop = attributes.GetObject<Service>("Base");
                    servicestop.Stop();
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        #endregion
    }
}
