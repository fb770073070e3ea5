/*
 * COM interop view of a Task Scheduler action collection, reached late-bound through IDispatch and
 * enumerable from .NET.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    [
        ComImport,
        Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)
    ]
    [
        System.Reflection.DefaultMember("Item")
    ]
    public interface IActionCollection : IEnumerable
    {
        /// <summary>
        /// Creates an action of the given type in the collection and returns it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(3)]
        IAction Create([In] _TASK_ACTION_TYPE Type);
    }
}
