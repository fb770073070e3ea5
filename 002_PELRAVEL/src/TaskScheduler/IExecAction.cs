/*
 * COM interop view of a Task Scheduler executable action, exposing its program path and argument
 * string as BSTR properties.
 */
using System;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    [
        ComImport,
        Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)
    ]
    public interface IExecAction : IAction
    {
        [DispId(10)]
        string Path { [return: MarshalAs(UnmanagedType.BStr)] [DispId(10)] get; [DispId(10)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// DispIds 10 and 11 pick Path and Arguments in IDispatch calls, so they must match the
        /// Task Scheduler type library.
        /// </summary>
        [DispId(11)]
        string Arguments { [return: MarshalAs(UnmanagedType.BStr)] [DispId(11)] get; [DispId(11)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

    }
}
