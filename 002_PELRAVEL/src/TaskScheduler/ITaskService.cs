/*
 * Declares the part of the Task Scheduler 2.0 object model that the task code needs, as IDispatch
 * interfaces whose GUIDs are the Windows ones, so a cast of the service object finds them. A
 * caller connects an ITaskService, takes a folder and a fresh ITaskDefinition from it, and fills
 * the definition's principal, settings and actions. It then registers the definition in the folder
 * and gets an IRegisteredTask back, which it runs and polls through State and LastTaskResult, and
 * finally removes the task through the folder. The enums carry the numeric values of taskschd.h,
 * since they go to the service unchanged.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
    // Task Scheduler 2.0 dispatch interfaces (taskschd.h) that EX_Task calls. Members carry no
    // DispId: the runtime then binds them by name through IDispatch.

    [ComImport, Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITaskService
    {
        /// <summary>
        /// C_Task asks for @"\", the root folder, where its tasks are registered and deleted by
        /// name.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string Path);
        /// <summary>
        /// Gives an empty definition that is stored nowhere yet; nothing is scheduled until a
        /// folder registers it. C_Task passes 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskDefinition NewTask([In] uint flags);
        /// <summary>
        /// Each argument is Optional, so Connect() with none connects to the local machine as the
        /// calling user; the other members need a connected service.
        /// </summary>
        void Connect([In, Optional, MarshalAs(UnmanagedType.Struct)] object serverName, [In, Optional, MarshalAs(UnmanagedType.Struct)] object user, [In, Optional, MarshalAs(UnmanagedType.Struct)] object domain, [In, Optional, MarshalAs(UnmanagedType.Struct)] object password);
        bool Connected { get; }
    }

    [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITaskFolder
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTask GetTask([In, MarshalAs(UnmanagedType.BStr)] string Path);
        /// <summary>
        /// The flags choose which tasks are listed; TASK_ENUM_HIDDEN (1) adds hidden tasks, such as
        /// the ones C_Task registers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTaskCollection GetTasks([In] int flags);
        /// <summary>
        /// Name is the task's name or path within this folder; flags is reserved and given as 0.
        /// </summary>
        void DeleteTask([In, MarshalAs(UnmanagedType.BStr)] string Name, [In] int flags);
        /// <summary>
        /// C_Task passes flags 6, TASK_CREATE_OR_UPDATE (2 | 4), so registering a name that already
        /// exists replaces that task instead of failing; null UserId and password with
        /// TASK_LOGON_INTERACTIVE_TOKEN register it for the calling user without a stored password.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTask RegisterTaskDefinition([In, MarshalAs(UnmanagedType.BStr)] string Path, [In, MarshalAs(UnmanagedType.Interface)] ITaskDefinition pDefinition, [In] int flags, [In, MarshalAs(UnmanagedType.Struct)] object UserId, [In, MarshalAs(UnmanagedType.Struct)] object password, [In] _TASK_LOGON_TYPE LogonType, [In, Optional, MarshalAs(UnmanagedType.Struct)] object sddl);
    }

    /// <summary>
    /// Deriving from IEnumerable lets foreach walk the tasks through the enumerator that the
    /// collection exposes over dispatch.
    /// </summary>
    [ComImport, Guid("86627EB4-42A7-41E4-A4D9-AC33A72F2D52"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegisteredTaskCollection : IEnumerable
    {
        int Count { get; }
    }

    [ComImport, Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegisteredTask
    {
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// C_Task polls this until it leaves RUNNING and QUEUED, and reads LastTaskResult only when
        /// it is READY.
        /// </summary>
        _TASK_STATE State { get; }
        [return: MarshalAs(UnmanagedType.Interface)]
        IRunningTask Run([In, MarshalAs(UnmanagedType.Struct)] object parameters);
        /// <summary>
        /// After a run has ended this holds the program's exit code, which ExecuteTask returns.
        /// </summary>
        int LastTaskResult { get; }
    }

    [ComImport, Guid("653758FB-7B9A-4F1E-A471-BEEB8E9B834E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRunningTask
    {
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITaskDefinition
    {
        IRegistrationInfo RegistrationInfo { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        ITriggerCollection Triggers { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        ITaskSettings Settings { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// C_Task fills Principal, Settings and Actions before it passes the definition to
        /// RegisterTaskDefinition.
        /// </summary>
        IPrincipal Principal { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        IActionCollection Actions { [return: MarshalAs(UnmanagedType.Interface)] get; [param: In, MarshalAs(UnmanagedType.Interface)] set; }
    }

    [ComImport, Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IRegistrationInfo
    {
        string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string Author { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("8FD4711D-2D02-4C8C-87E3-EFF699DE127E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITaskSettings
    {
        /// <summary>
        /// Decides what happens to a start request while an instance is still running; see
        /// _TASK_INSTANCES_POLICY.
        /// </summary>
        _TASK_INSTANCES_POLICY MultipleInstances { get; [param: In] set; }
        /// <summary>
        /// On a notebook, this and the next property decide whether the task may keep running, or
        /// start at all, on battery power.
        /// </summary>
        bool StopIfGoingOnBatteries { get; [param: In] set; }
        bool DisallowStartIfOnBatteries { get; [param: In] set; }
        bool Enabled { get; [param: In] set; }
        /// <summary>
        /// C_Task sets this to true, which keeps its tasks out of the Task Scheduler window unless
        /// hidden tasks are shown.
        /// </summary>
        bool Hidden { get; [param: In] set; }
    }

    [ComImport, Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITriggerCollection : IEnumerable
    {
        /// <summary>
        /// Adds a new trigger of the given kind to the definition and returns it so it can be set
        /// up.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        ITrigger Create([In] _TASK_TRIGGER_TYPE2 Type);
    }

    [ComImport, Guid("09941815-EA89-4B5B-89E0-2A773801FAC3"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITrigger
    {
        _TASK_TRIGGER_TYPE2 Type { get; }
        bool Enabled { get; [param: In] set; }
    }

    [ComImport, Guid("BAE54997-48B1-4CBE-9965-D6BE263EBEA4"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAction
    {
        _TASK_ACTION_TYPE Type { get; }
    }

    /// <summary>
    /// These are the states ExecuteTask compares; DISABLED or UNKNOWN after a run makes it report
    /// -1.
    /// </summary>
    public enum _TASK_STATE { TASK_STATE_UNKNOWN = 0, TASK_STATE_DISABLED = 1, TASK_STATE_QUEUED = 2, TASK_STATE_READY = 3, TASK_STATE_RUNNING = 4 }
    public enum _TASK_RUNLEVEL { TASK_RUNLEVEL_LUA = 0, TASK_RUNLEVEL_HIGHEST = 1 }
    public enum _TASK_LOGON_TYPE { TASK_LOGON_NONE = 0, TASK_LOGON_PASSWORD = 1, TASK_LOGON_S4U = 2, TASK_LOGON_INTERACTIVE_TOKEN = 3, TASK_LOGON_GROUP = 4, TASK_LOGON_SERVICE_ACCOUNT = 5, TASK_LOGON_INTERACTIVE_TOKEN_OR_PASSWORD = 6 }
    public enum _TASK_INSTANCES_POLICY { TASK_INSTANCES_PARALLEL = 0, TASK_INSTANCES_QUEUE = 1, TASK_INSTANCES_IGNORE_NEW = 2, TASK_INSTANCES_STOP_EXISTING = 3 }
    public enum _TASK_TRIGGER_TYPE2 { TASK_TRIGGER_EVENT = 0, TASK_TRIGGER_TIME = 1, TASK_TRIGGER_DAILY = 2, TASK_TRIGGER_WEEKLY = 3, TASK_TRIGGER_MONTHLY = 4, TASK_TRIGGER_MONTHLYDOW = 5, TASK_TRIGGER_IDLE = 6, TASK_TRIGGER_REGISTRATION = 7, TASK_TRIGGER_BOOT = 8, TASK_TRIGGER_LOGON = 9, TASK_TRIGGER_SESSION_STATE_CHANGE = 11 }
    public enum _TASK_ACTION_TYPE { TASK_ACTION_EXEC = 0, TASK_ACTION_COM_HANDLER = 5, TASK_ACTION_SEND_EMAIL = 6, TASK_ACTION_SHOW_MESSAGE = 7 }
}
