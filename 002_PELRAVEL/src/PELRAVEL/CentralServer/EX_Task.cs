/*
 * Manages Windows Task Scheduler entries in the root task folder through the Task Scheduler COM
 * API. ExecuteTask builds a hidden task that runs one program for the Administrators group,
 * registers it, starts it at once and turns the task's state into a return code; the other methods
 * query or delete such tasks. Every method creates, connects and releases its own scheduler
 * service object, so no COM connection is shared between calls. All task names begin with
 * Task_BaseName, which is how QueryTaskNames and Delete_PELRAVEL_Task find them. List_TaskName is
 * the only shared state: ExecuteTask records SetupType 1 task names there, and DeleteAllTask
 * deletes and clears them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

using TaskScheduler;
using Marshal = TaskScheduler.TaskService;

namespace PELRAVEL.CentralServer
{
    public static class EX_Task
    {
        /// <summary>
        /// Localized name of the built-in Administrators group, resolved once from its well-known
        /// SID and kept in _AdminGroups, because the group's display name depends on the system
        /// language. The domain part is cut off, so "BUILTIN\Administrators" becomes
        /// "Administrators". ExecuteTask uses it as the task principal's group.
        /// </summary>
        private static string AdminGroups
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_AdminGroups))
                {
                    SecurityIdentifier tmpsid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                    string AdminGroup = tmpsid.Translate(typeof(NTAccount)).ToString();
                    // IndexOf returns -1 when there is no backslash, so the +1 makes Substring
                    // start at 0 and keep the whole name.
                    AdminGroup = AdminGroup.Substring(AdminGroup.IndexOf(@"\") + 1);
                    _AdminGroups = AdminGroup;
                }
                return _AdminGroups;
            }
        }

        /// <summary>
        /// Same lookup as AdminGroups, but for the built-in Users group, kept in _UserGroups.
        /// </summary>
        private static string UserGroups
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_UserGroups))
                {
                    SecurityIdentifier tmpsid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    string UserGroup = tmpsid.Translate(typeof(NTAccount)).ToString();
                    UserGroup = UserGroup.Substring(UserGroup.IndexOf(@"\") + 1);
                    _UserGroups = UserGroup;
                }
                return _UserGroups;
            }
        }

        /// <summary>
        /// Prefix of every task name this class registers; QueryTaskNames matches on it without the
        /// trailing space.
        /// </summary>
        private static string Task_BaseName = "PELRAVEL Task Host - ";
        /// <summary>
        /// Names of SetupType 1 tasks registered by ExecuteTask in this process, kept so
        /// DeleteAllTask can remove them later.
        /// </summary>
        private static List<string> List_TaskName = new List<string>();

        /// <summary>
        /// An empty value means not yet resolved; the properties above fill these on first use.
        /// </summary>
        private static string _AdminGroups = "";
        private static string _UserGroups = "";

        /// <summary>
        /// Returns the current state of the named task in the root folder. It returns
        /// TASK_STATE_UNKNOWN if the service does not connect, the task is not found or any call
        /// throws, because every exception is swallowed.
        /// </summary>
        internal static _TASK_STATE QueryStatus(string TaskName)
        {
            _TASK_STATE TaskStatus = _TASK_STATE.TASK_STATE_UNKNOWN;
            ITaskService _TaskService = null;
            ITaskFolder _TaskFolder = null;
            IRegisteredTask _RegisteredTask = null;
            try
            {
                _TaskService = TaskService.Create();
                _TaskService.Connect();
                if (_TaskService.Connected)
                {
                    _TaskFolder = _TaskService.GetFolder(@"\");
                    // GetTask throws for a name that is not registered; the empty catch below
                    // turns that into the UNKNOWN result.
                    _RegisteredTask = _TaskFolder.GetTask(TaskName);
                    TaskStatus = _RegisteredTask.State;
                    CS_CommonAPI.C_Log.Print("Run (Status) : " + Convert.ToInt32(TaskStatus));
                }
            }
            catch
            {
            }
            finally
            {
                // Each reference may still be null when an earlier step failed, hence the checks
                // before releasing.
                if (_RegisteredTask != null) Marshal.ReleaseComObject(_RegisteredTask);
                if (_TaskFolder != null) Marshal.ReleaseComObject(_TaskFolder);
                if (_TaskService != null) Marshal.ReleaseComObject(_TaskService);
            }
            return TaskStatus;
        }

        /// <summary>
        /// Lists root-folder tasks whose names start with the prefix, hidden ones included. It
        /// returns an empty list when the service cannot be reached, and whatever was collected
        /// before an exception otherwise.
        /// </summary>
        internal static List<string> QueryTaskNames()
        {
            List<string> Names = new List<string>();
            ITaskService _TaskService = null;
            ITaskFolder _TaskFolder = null;
            try
            {
                _TaskService = TaskService.Create();
                _TaskService.Connect();
                if (_TaskService.Connected)
                {
                    _TaskFolder = _TaskService.GetFolder(@"\");
                    // Flag 1 is TASK_ENUM_HIDDEN. ExecuteTask registers its tasks with Hidden set,
                    // so without this flag they would not be enumerated.
                    IRegisteredTaskCollection TaskCollection = _TaskFolder.GetTasks(1);

                    foreach (IRegisteredTask RegisteredTask in TaskCollection)
                    {
                        // An IndexOf result of 0 is a starts-with test; names that contain the
                        // prefix only later are skipped.
                        if (RegisteredTask.Name.IndexOf("PELRAVEL Task Host -") == 0)
                        {
                            Names.Add(RegisteredTask.Name);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (_TaskFolder != null) Marshal.ReleaseComObject(_TaskFolder);
                if (_TaskService != null) Marshal.ReleaseComObject(_TaskService);
            }

            return Names;
        }

        /// <summary>
        /// Deletes every prefixed task on the system, including ones not recorded in List_TaskName.
        /// Each deletion uses its own connection through DeleteTask.
        /// </summary>
        internal static void Delete_PELRAVEL_Task()
        {
            List<string> Task_Names = QueryTaskNames();
            foreach (string TName in Task_Names)
            {
                DeleteTask(TName);
            }
        }

        /// <summary>
        /// Deletes one task by exact name from the root folder. Failures, such as a name that is
        /// not registered, are only written to the console, so callers get no signal.
        /// </summary>
        internal static void DeleteTask(string TaskName)
        {
            ITaskService _TaskService = null;
            ITaskFolder _TaskFolder = null;

            try
            {
                _TaskService = TaskService.Create();
                _TaskService.Connect();
                if (_TaskService.Connected)
                {
                    _TaskFolder = _TaskService.GetFolder(@"\");
                    // The second argument is a reserved flag and is passed as 0.
                    _TaskFolder.DeleteTask(TaskName, 0);
                }
            }
            catch (Exception eX)
            {
                Console.WriteLine(eX.ToString());
            }
            finally
            {
                if (_TaskFolder != null) Marshal.ReleaseComObject(_TaskFolder);
                if (_TaskService != null) Marshal.ReleaseComObject(_TaskService);
            }
        }

        /// <summary>
        /// Deletes only the tasks recorded in List_TaskName by this process, then empties the list.
        /// If one deletion throws, the loop stops before Clear, so the remaining names stay
        /// recorded.
        /// </summary>
        public static void DeleteAllTask()
        {
            ITaskService _TaskService = null;
            ITaskFolder _TaskFolder = null;

            try
            {
                _TaskService = TaskService.Create();
                _TaskService.Connect();
                if (_TaskService.Connected)
                {
                    _TaskFolder = _TaskService.GetFolder(@"\");

                    for (int i = 0; i < List_TaskName.Count; i++)
                    {
                        _TaskFolder.DeleteTask(List_TaskName[i], 0);
                    }
                }

                // This line runs whether or not the service reported Connected, so a connection
                // that does not come up also empties the recorded names.
                List_TaskName.Clear();
            }
            catch (Exception eX)
            {
                Console.WriteLine(eX.ToString());
            }
            finally
            {
                if (_TaskFolder != null) Marshal.ReleaseComObject(_TaskFolder);
                if (_TaskService != null) Marshal.ReleaseComObject(_TaskService);
            }
        }

        /// <summary>
        /// Overload without an explicit name. SetupType 0 always uses the Base name, and SetupType
        /// 1 and 2 take the name from the executable's file name.
        /// </summary>
        public static int ExecuteTask(string RunExePath, string RunArguments, bool IsSupervisor = true, int SetupType = 0)
        {
            return ExecuteTask(RunExePath, RunArguments, "", IsSupervisor, SetupType);
        }

        /// <summary>
        /// 執行排程
        /// </summary>
        /// <param name="RunExePath"></param>
        /// <param name="RunArguments"></param>
        /// <param name="TaskName"></param>
        /// <param name="IsSupervisor"></param>
        /// <param name="SetupType">
        /// 0 (Adventitious)   : 偶發性任務，執行後會删除排程。
        /// 1 (Continuing)   : 持續性任務。
        /// 2 (Constant)   : 持續性任務，執行完成後，會删除排成。</param>
        /// <returns>
        /// 正常執行時，READY 回傳排程的 LastTaskResult，QUEUED 回傳 1001，RUNNING 回傳 1002，其他狀態回傳 -9005，
        /// 如果執行過程發生問題，會回傳 -9001、-9002 或 -9003。
        /// </returns>
        public static int ExecuteTask(string RunExePath, string RunArguments, string TaskName, bool IsSupervisor = true, int SetupType = 0)
        {
            int Rtn_Code = 0;
            ITaskService _TaskService = null;
            ITaskFolder _TaskFolder = null;
            IRegisteredTaskCollection _RegisteredTask = null;
            ITaskDefinition _TaskDefinition = null;
            ITriggerCollection _Trigger = null;
            ITrigger _ActiveTrigger = null;
            IActionCollection _ActiveAction = null;
            IAction _Action = null;
            IExecAction _ExecAction = null;
            IRunningTask _RunningTask = null;
            IRegisteredTask _RegisteredTask2 = null;
            _TASK_STATE TaskState;

            try
            {
                CS_CommonAPI.C_Log.Print(string.Format("Execute : {0} ({1})", RunExePath, SetupType));
                // Outer try: a failure to create or connect the service ends as -9001. The inner
                // try below covers everything after the connection and ends as -9003.
                _TaskService = TaskService.Create();
                _TaskService.Connect();
                if (_TaskService.Connected)
                {
                    try
                    {
                        _TaskFolder = _TaskService.GetFolder(@"\");

                        // Chooses the task name. Types 1 and 2 get a name per caller or per
                        // executable. Type 0, and any unrecognised value, use one fixed name.
                        switch (SetupType)
                        {
                            case 1:
                            case 2:
                                if (string.IsNullOrWhiteSpace(TaskName))
                                {
                                    int LastFolderPos = RunExePath.LastIndexOf(@"\");
                                    if (LastFolderPos > -1)
                                    {
                                        // Example: for RunExePath "\"C:\Tools\Helper.exe\"" this
                                        // takes "Helper.exe\"", and the Replace gives "PELRAVEL
                                        // Task Host - Helper". An unquoted path keeps ".exe",
                                        // because the Replace only matches when a quote follows
                                        // it.
                                        TaskName = Task_BaseName + RunExePath.Substring(LastFolderPos + 1, RunExePath.Length - LastFolderPos - 1);
                                        TaskName = TaskName.Replace(".exe\"", "");
                                    }
                                    else
                                    {
                                        // A path without a backslash falls back to the Base name,
                                        // the same one SetupType 0 uses.
                                        TaskName = Task_BaseName + "Base";
                                    }
                                }
                                else
                                {
                                    TaskName = Task_BaseName + TaskName;
                                }

                                // Only type 1 is recorded, because types 0 and 2 are deleted
                                // before this call returns. The Contains check keeps repeated
                                // registrations from adding duplicates.
                                if (SetupType == 1)
                                {
                                    if (!List_TaskName.Contains(TaskName))
                                    {
                                        List_TaskName.Add(TaskName);
                                    }
                                }
                                break;
                            default:
                                // Every SetupType 0 call shares this name and ignores the TaskName
                                // argument, so each registration replaces the previous one.
                                TaskName = Task_BaseName + "Base";
                                break;
                        }

                        _RegisteredTask = _TaskFolder.GetTasks(1);

                        // NewTask's flag argument is reserved and is passed as 0.
                        _TaskDefinition = _TaskService.NewTask(0);
                        _TaskDefinition.RegistrationInfo.Author = "PELRAVEL";
                        _TaskDefinition.RegistrationInfo.Description = TaskName;
                        // When IsSupervisor is true the task asks for the highest run level
                        // available; when false it uses the limited token.
                        _TaskDefinition.Principal.RunLevel = IsSupervisor ? _TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST : _TASK_RUNLEVEL.TASK_RUNLEVEL_LUA;
                        // The task is bound to the Administrators group rather than to a user
                        // account, which matches the group logon type set next.
                        _TaskDefinition.Principal.GroupId = AdminGroups;
                        _TaskDefinition.Principal.LogonType = _TASK_LOGON_TYPE.TASK_LOGON_GROUP;

                        // If an instance is already running when Run is called, no second one
                        // starts, and the state read below is then RUNNING.
                        _TaskDefinition.Settings.MultipleInstances = _TASK_INSTANCES_POLICY.TASK_INSTANCES_IGNORE_NEW;
                        _TaskDefinition.Settings.Enabled = true;
                        _TaskDefinition.Settings.Hidden = true;
                        _TaskDefinition.Settings.StopIfGoingOnBatteries = false;
                        // Both battery settings are off, so the task starts and keeps running on
                        // battery power.
                        _TaskDefinition.Settings.DisallowStartIfOnBatteries = false;

                        _Trigger = _TaskDefinition.Triggers;
                        // Besides the immediate Run below, this logon trigger starts the task at
                        // every user logon for as long as the task stays registered. That is what
                        // keeps SetupType 1 tasks working after this call returns.
                        _ActiveTrigger = _Trigger.Create(_TASK_TRIGGER_TYPE2.TASK_TRIGGER_LOGON);
                        _ActiveTrigger.Enabled = true;
                        _TaskDefinition.Triggers = _Trigger;

                        _ActiveAction = _TaskDefinition.Actions;
                        _Action = _ActiveAction.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);
                        _ExecAction = _Action as IExecAction;
                        _ExecAction.Path = RunExePath;
                        _ExecAction.Arguments = RunArguments;
                        _TaskDefinition.Actions = _ActiveAction;

                        // Flag 6 is TASK_CREATE_OR_UPDATE, so an existing task with the same name
                        // is overwritten instead of causing a failure. No user name or password is
                        // passed.
                        _TaskFolder.RegisterTaskDefinition(TaskName, _TaskDefinition, 6, null, null, _TASK_LOGON_TYPE.TASK_LOGON_GROUP, null);
                        _RegisteredTask2 = _TaskFolder.GetTask(TaskName);
                        TaskState = _RegisteredTask2.State;

                        // The condition never becomes true, so SpinUntil simply blocks for its
                        // full 500 ms timeout and acts as a fixed pause.
                        SpinWait.SpinUntil(() => false, 500);
                        CS_CommonAPI.C_Log.Print("Execute [Run].");
                        // Run(null) starts the task at once with no parameters, independent of the
                        // logon trigger.
                        _RegisteredTask2.Run(null);

                        // A second fixed pause, so the state below is read about 500 ms after the
                        // start request.
                        SpinWait.SpinUntil(() => false, 500);

                        Rtn_Code = -1;
                        TaskState = _RegisteredTask2.State;
                        // Maps the state to the return code: QUEUED gives 1001, RUNNING gives
                        // 1002, READY gives the last run's result, and anything else gives -9005.
                        // A program that exits with 0 within the pause therefore yields 0. One
                        // still running yields 1002, and its exit code never reaches the caller.
                        switch (TaskState)
                        {
                            case _TASK_STATE.TASK_STATE_QUEUED:
                                CS_CommonAPI.C_Log.Print("Execute [QUEUED].");
                                Rtn_Code = 1001;
                                break;
                            case _TASK_STATE.TASK_STATE_RUNNING:
                                CS_CommonAPI.C_Log.Print("Execute [RUNNING].");
                                Rtn_Code = 1002;
                                break;
                            case _TASK_STATE.TASK_STATE_READY:
                                Rtn_Code = _RegisteredTask2.LastTaskResult;
                                CS_CommonAPI.C_Log.Print("Execute [READY] : " + Rtn_Code.ToString("X") + ".");
                                break;
                            case _TASK_STATE.TASK_STATE_DISABLED:
                            case _TASK_STATE.TASK_STATE_UNKNOWN:
                            default:
                                CS_CommonAPI.C_Log.Print("Execute [UNKNOW].");
                                Rtn_Code = -9005;
                                break;
                        }

                        // Types 0 and 2 remove the task definition right after the state check,
                        // through DeleteTask's own connection, and then wait another 100 ms.
                        if (SetupType == 0 || SetupType == 2)
                        {
                            DeleteTask(TaskName);
                            SpinWait.SpinUntil(() => false, 100);
                        }
                    }
                    catch (Exception ex)
                    {
                        CS_CommonAPI.C_Log.Print(ex.ToString());
                        // If the exception happens before the deletion step, a type 0 or type 2
                        // task stays registered.
                        Rtn_Code = -9003;
                    }
                    finally
                    {
                        // Releases every COM object this call obtained. The service itself is
                        // released in the outer finally, so it outlives all of these.
                        if (_TaskFolder != null) Marshal.ReleaseComObject(_TaskFolder);
                        if (_RegisteredTask != null) Marshal.ReleaseComObject(_RegisteredTask);
                        if (_TaskDefinition != null) Marshal.ReleaseComObject(_TaskDefinition);
                        if (_Trigger != null) Marshal.ReleaseComObject(_Trigger);
                        if (_ActiveTrigger != null) Marshal.ReleaseComObject(_ActiveTrigger);
                        if (_ActiveAction != null) Marshal.ReleaseComObject(_ActiveAction);
                        if (_Action != null) Marshal.ReleaseComObject(_Action);
                        if (_ExecAction != null) Marshal.ReleaseComObject(_ExecAction);
                        if (_RegisteredTask2 != null) Marshal.ReleaseComObject(_RegisteredTask2);
                        if (_RunningTask != null) Marshal.ReleaseComObject(_RunningTask);
                    }
                }
                else
                {
                    CS_CommonAPI.C_Log.Print("Execute [-9002].");
                    // Connect returned without an error, but the service still reports that it is
                    // not connected.
                    Rtn_Code = -9002;
                }
            }
            catch (Exception eX)
            {
                CS_CommonAPI.C_Log.Print("Execute [-9001].");
                CS_CommonAPI.C_Log.Print(eX.ToString());
                Rtn_Code = -9001;
            }
            finally
            {
                if (_TaskService != null) Marshal.ReleaseComObject(_TaskService);
            }

            return Rtn_Code;
        }
    }
}
