using System;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    /// <summary>
    /// Creates the Task Scheduler service object. By default that is the Windows service's COM
    /// class; the setting PELRAVEL_TASK_SERVICE (an assembly-qualified type name) names a managed
    /// class that implements ITaskService in its place.
    /// </summary>
    public static class TaskService
    {
        public static ITaskService Create()
        {
            string standIn = Environment.GetEnvironmentVariable("PELRAVEL_TASK_SERVICE");
            Type type = string.IsNullOrWhiteSpace(standIn) ? Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD")) : Type.GetType(standIn, true);
            return (ITaskService)Activator.CreateInstance(type);
        }

        /// <summary>Releases a COM object; a managed service object needs no release.</summary>
        public static int ReleaseComObject(object o)
        {
            return Marshal.IsComObject(o) ? Marshal.ReleaseComObject(o) : 0;
        }
    }
}
