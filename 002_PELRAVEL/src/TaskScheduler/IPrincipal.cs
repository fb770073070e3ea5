/*
 * COM interop view of a task principal exposing logon type, group ID and run level through
 * IDispatch.
 */
using System;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    [
        ComImport,
        Guid("D98D51E5-C9B4-496A-A9C1-18980261CF0F"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)
    ]
    public interface IPrincipal
    {
        /// <summary>
        /// Calls go through IDispatch by DispId, so member order here need not follow the COM
        /// vtable.
        /// </summary>
        [DispId(4)]
        _TASK_LOGON_TYPE LogonType { [DispId(4)] get; [DispId(4)] [param: In] set; }

        [DispId(5)]
        string GroupId { [return: MarshalAs(UnmanagedType.BStr)] [DispId(5)] get; [DispId(5)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(6)]
        _TASK_RUNLEVEL RunLevel { [DispId(6)] get; [DispId(6)] [param: In] set; }

    }
}
