/*
 * Runs a program as a Task Scheduler task, as the host's EX_Task does, and answers its exit code.
 * SetupType 0 deletes the task when the program has ended; SetupType 1 keeps it registered until
 * DeleteAllTask.
 */
using System.Collections.Generic;
using System.Threading;
using TaskScheduler;

namespace CS_CommonAPI
{
    public static class C_Task
    {
        /// <summary>
        /// Holds the names of tasks kept by SetupType 1, each listed once, for DeleteAllTask; it is
        /// locked because ExecuteTask can run on several threads at once.
        /// </summary>
        private static List<string> List_TaskName = new List<string>();

        /// <summary>The program's exit code once it has ended; -1 when it never ran.</summary>
        public static int ExecuteTask(string RunExePath, string RunArguments, bool IsSupervisor = true, int SetupType = 0)
        {
            // The name comes from the file name: a quoted path ending in app.exe gives "PELRAVEL
            // Task - app.exe", so every run of the same program uses one task name.
            string TaskName = "PELRAVEL Task - " + RunExePath.Trim('"').Substring(RunExePath.Trim('"').LastIndexOf('\\') + 1);
            try
            {
                ITaskService service = TaskService.Create();
                service.Connect();
                ITaskFolder folder = service.GetFolder(@"\");
                ITaskDefinition definition = service.NewTask(0);
                // HIGHEST runs the program with the user's full rights, and LUA runs it with
                // limited rights.
                definition.Principal.RunLevel = IsSupervisor ? _TASK_RUNLEVEL.TASK_RUNLEVEL_HIGHEST : _TASK_RUNLEVEL.TASK_RUNLEVEL_LUA;
                definition.Settings.Hidden = true;
                IExecAction action = (IExecAction)definition.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);
                action.Path = RunExePath;
                action.Arguments = RunArguments;
                // Flags 6 let this registration replace a task of the same name left over from an
                // earlier run.
                IRegisteredTask task = folder.RegisterTaskDefinition(TaskName, definition, 6, null, null, _TASK_LOGON_TYPE.TASK_LOGON_INTERACTIVE_TOKEN, null);
                task.Run(null);
                // Polls until the task has stopped, so the call blocks for as long as the program
                // runs.
                while (task.State == _TASK_STATE.TASK_STATE_RUNNING || task.State == _TASK_STATE.TASK_STATE_QUEUED)
                {
                    // Because the condition is never true, SpinUntil simply waits out its 100 ms
                    // timeout.
                    SpinWait.SpinUntil(() => false, 100);
                }
                // READY is the state after a finished run; any other state, such as DISABLED,
                // gives -1.
                int result = task.State == _TASK_STATE.TASK_STATE_READY ? task.LastTaskResult : -1;
                C_Log.Print(string.Format("Task {0} {1} : {2}", RunExePath, RunArguments, result));
                // Any SetupType other than 1 deletes the task at once.
                if (SetupType == 1)
                {
                    lock (List_TaskName) if (!List_TaskName.Contains(TaskName)) List_TaskName.Add(TaskName);
                }
                else folder.DeleteTask(TaskName, 0);
                return result;
            }
            catch (System.Exception ex)
            {
                C_Log.Print("Task " + RunExePath + " : " + ex.Message);
                return -1;
            }
        }

        public static void DeleteAllTask()
        {
            try
            {
                ITaskService service = TaskService.Create();
                service.Connect();
                ITaskFolder folder = service.GetFolder(@"\");
                // The list is cleared only after every delete has gone through; an exception
                // leaves it whole, so a later call tries those names again.
                lock (List_TaskName)
                {
                    foreach (string name in List_TaskName) folder.DeleteTask(name, 0);
                    List_TaskName.Clear();
                }
            }
            catch (System.Exception ex)
            {
                C_Log.Print("Delete tasks : " + ex.Message);
            }
        }
    }
}
