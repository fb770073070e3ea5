/*
 * Stand-in for the Windows Task Scheduler service, which this machine does not have. It keeps the
 * root folder's tasks in this process, really runs a task's program when the task is run, and
 * reports the task as running until the program ends, then as ready with the program's exit code
 * as LastTaskResult. The host reaches it through the setting PELRAVEL_TASK_SERVICE.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TaskScheduler;

namespace TaskSchedulerStandIn
{
    /// <summary>
    /// Every argument is ignored and Connected is set without contacting anything in this stub,
    /// whereas the Windows service connects to the named computer with the given credentials.
    /// </summary>
    public class TaskService : ITaskService
    {
        private static readonly TaskFolder Root = new TaskFolder();
        public bool Connected { get; private set; }
        public void Connect(object serverName = null, object user = null, object domain = null, object password = null) { Connected = true; }
        /// <summary>
        /// The path is ignored and the one shared root folder is returned in this stub, where the
        /// Windows service returns the folder at that path.
        /// </summary>
        public ITaskFolder GetFolder(string Path) { return Root; }
        public ITaskDefinition NewTask(uint flags) { return new TaskDefinition(); }
    }

    public class TaskFolder : ITaskFolder
    {
        private readonly Dictionary<string, RegisteredTask> Tasks = new Dictionary<string, RegisteredTask>();

        public IRegisteredTask GetTask(string Path)
        {
            lock (Tasks)
            {
                if (!Tasks.ContainsKey(Path)) throw new FileNotFoundException("No task " + Path);
                return Tasks[Path];
            }
        }

        public IRegisteredTaskCollection GetTasks(int flags)
        {
            lock (Tasks) return new RegisteredTaskCollection(new List<IRegisteredTask>(Tasks.Values));
        }

        public void DeleteTask(string Name, int flags)
        {
            lock (Tasks)
            {
                if (!Tasks.Remove(Name)) throw new FileNotFoundException("No task " + Name);
            }
        }

        /// <summary>
        /// Flags, account, password, logon type and security descriptor are ignored, and a task
        /// already at this path is always replaced, whereas the Windows service honours the
        /// creation flags and credentials.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string Path, ITaskDefinition pDefinition, int flags, object UserId, object password, _TASK_LOGON_TYPE LogonType, object sddl = null)
        {
            RegisteredTask task = new RegisteredTask(Path, (TaskDefinition)pDefinition);
            lock (Tasks) Tasks[Path] = task;
            return task;
        }
    }

    public class RegisteredTask : IRegisteredTask, IRunningTask
    {
        private readonly TaskDefinition Definition;
        private Process Running = null;
        public string Name { get; private set; }
        public int LastTaskResult { get; private set; }

        public RegisteredTask(string Name, TaskDefinition Definition)
        {
            this.Name = Name;
            this.Definition = Definition;
            LastTaskResult = 0x41303; // SCHED_S_TASK_HAS_NOT_RUN
        }

        public _TASK_STATE State
        {
            get
            {
                if (!Definition.Settings.Enabled) return _TASK_STATE.TASK_STATE_DISABLED;
                if (Running == null) return _TASK_STATE.TASK_STATE_READY;
                if (!Running.HasExited) return _TASK_STATE.TASK_STATE_RUNNING;
                LastTaskResult = Running.ExitCode;
                return _TASK_STATE.TASK_STATE_READY;
            }
        }

        /// <summary>
        /// Triggers and the MultipleInstances setting play no part in this stub: only a call to Run
        /// starts a program, unlike Windows, which fires triggers and applies that policy.
        /// </summary>
        public IRunningTask Run(object parameters)
        {
            if (State == _TASK_STATE.TASK_STATE_RUNNING) return this;
            ExecAction action = Definition.ExecActions.Count > 0 ? Definition.ExecActions[0] : null;
            try
            {
                string path = action.Path.Trim('"');
                if (Path.DirectorySeparatorChar == '/') path = path.Replace('\\', '/');
                ProcessStartInfo start = new ProcessStartInfo(path, action.Arguments ?? "");
                start.UseShellExecute = false;
                Running = Process.Start(start);
            }
            catch (Exception)
            {
                Running = null;
                LastTaskResult = unchecked((int)0x80070002); // the file was not found
            }
            return this;
        }
    }

    public class RegisteredTaskCollection : IRegisteredTaskCollection
    {
        private readonly List<IRegisteredTask> Items;
        public RegisteredTaskCollection(List<IRegisteredTask> Items) { this.Items = Items; }
        public int Count { get { return Items.Count; } }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class TaskDefinition : ITaskDefinition
    {
        internal readonly List<ExecAction> ExecActions = new List<ExecAction>();
        public TaskDefinition() { Actions = new ActionCollection(ExecActions); }
        public IRegistrationInfo RegistrationInfo { get; set; } = new RegistrationInfo();
        public ITriggerCollection Triggers { get; set; } = new TriggerCollection();
        public ITaskSettings Settings { get; set; } = new TaskSettings();
        public IPrincipal Principal { get; set; } = new Principal();
        public IActionCollection Actions { get; set; }
    }

    public class RegistrationInfo : IRegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    public class TaskSettings : ITaskSettings
    {
        public _TASK_INSTANCES_POLICY MultipleInstances { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Hidden { get; set; }
    }

    public class Principal : IPrincipal
    {
        public _TASK_LOGON_TYPE LogonType { get; set; }
        public string GroupId { get; set; }
        public _TASK_RUNLEVEL RunLevel { get; set; }
    }

    public class TriggerCollection : List<ITrigger>, ITriggerCollection
    {
        public ITrigger Create(_TASK_TRIGGER_TYPE2 Type)
        {
            Trigger trigger = new Trigger(Type);
            Add(trigger);
            return trigger;
        }
    }

    public class Trigger : ITrigger
    {
        public Trigger(_TASK_TRIGGER_TYPE2 Type) { this.Type = Type; }
        public _TASK_TRIGGER_TYPE2 Type { get; private set; }
        public bool Enabled { get; set; }
    }

    public class ActionCollection : IActionCollection
    {
        private readonly List<ExecAction> Items;
        public ActionCollection(List<ExecAction> Items) { this.Items = Items; }
        public IAction Create(_TASK_ACTION_TYPE Type)
        {
            if (Type != _TASK_ACTION_TYPE.TASK_ACTION_EXEC) throw new NotSupportedException("Only program actions run here.");
            ExecAction action = new ExecAction();
            Items.Add(action);
            return action;
        }
        public IEnumerator GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class ExecAction : IExecAction
    {
        public _TASK_ACTION_TYPE Type { get { return _TASK_ACTION_TYPE.TASK_ACTION_EXEC; } }
        public string Path { get; set; }
        public string Arguments { get; set; }
    }
}
