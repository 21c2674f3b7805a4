/*
 * Wraps a Windows service as a data element whose attribute list gains its current Status and
 * StartType, with Start and Stop passed to the controller. Without a matching controller it
 * reports Stopped and Disabled, and Start and Stop do nothing. The static helper adds every
 * installed service whose name starts with either of two fixed prefixes as a child of a given
 * element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Prisatro.Data;

namespace Emergency
{
    public class Service : DataElement
    {
        protected ServiceController controller;

        public Service(string name, string[] attributeNames, IDataElement parentElement)
            : base(name, attributeNames, parentElement)
        {
            // Exact, case-sensitive name match; when none is found the controller stays null.
            controller = (from s in ServiceController.GetServices() where s.ServiceName == name select s).FirstOrDefault();
        }

        public Service(ServiceController service, string[] attributeNames, IDataElement parentElement)
            : base(service.ServiceName, attributeNames, parentElement)
        {
            controller = service;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (controller == null)
                {
                    return ServiceControllerStatus.Stopped;
                }
                // Refresh makes Status report the service's current state instead of the value
                // read earlier.
                controller.Refresh();
                return controller.Status;
            }
        }

        public ServiceStartMode StartType
        {
            get
            {
                if (controller == null)
                {
                    return ServiceStartMode.Disabled ;
                }
                return controller.StartType;
            }
        }

        public override List<DataAttribute> GetAttributes()
        {
            List<DataAttribute> alist = base.GetAttributes();
            // Both values are read when the list is built, so the list shows the state at that
            // moment.
            alist.Add(new DataAttribute("Status", Status));
            alist.Add(new DataAttribute("StartType", StartType));
            return alist;
        }

        public void Start()
        {
            if (controller != null)
            {
                controller.Start();
            }
        }

        public void Stop()
        {
            if (controller != null)
            {
                controller.Stop();
            }
        }

        public static void AddRensatroServices(IDataElement parentElement)
        {
            foreach (ServiceController c in ServiceController.GetServices())
            {
                // Matches names beginning with either prefix, compared case-sensitively.
                if (c.ServiceName.StartsWith("ITSync") || c.ServiceName.StartsWith("WaitPC"))
                {
                    Service serviceObj = new Service(c, null, parentElement);
                    parentElement.AddChild(serviceObj);
                }
            }
        }
    }
}
