// Stand-in for the Windows Task Scheduler library (Microsoft.Win32.TaskScheduler): only the members
// NorveTor's TaskScheduleManager calls. There is no OS scheduler here, so this is a store and
// nothing ever runs a task: a task folder is a directory under
// <FolderDefine.DataRoot>/TaskScheduler and a registered task is one XML file in it
// (<task name>.xml) holding its description, settings flags, time triggers and exec actions,
// so a task registered through one TaskService is read back by the next.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Utilities.Common;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskService : IDisposable
    {
        private readonly TaskFolder _root;

        public TaskService()
        {
            string store = Path.Combine(FolderDefine.DataRoot, "TaskScheduler");
            Directory.CreateDirectory(store);
            _root = new TaskFolder(@"\", store);
        }

        public TaskFolder RootFolder
        {
            get { return _root; }
        }

        /// <summary>The sub-folder of the root with that name (leading separators ignored), or
        /// null when it does not exist.</summary>
        public TaskFolder GetFolder(string folderName)
        {
            string name = folderName.Trim('\\', '/');
            if (name.Length == 0)
            {
                return _root;
            }
            return _root.SubFolders.Exists(name) ? new TaskFolder(name, Path.Combine(_root.StorePath, name)) : null;
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// Releases nothing, as this stub holds no connection, unlike the library, whose Dispose
        /// releases its connection to the Task Scheduler service.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class TaskFolder
    {
        internal TaskFolder(string name, string storePath)
        {
            Name = name;
            StorePath = storePath;
        }

        public string Name { get; private set; }

        internal string StorePath { get; private set; }

        public TaskFolderCollection SubFolders
        {
            get { return new TaskFolderCollection(StorePath); }
        }

        public TaskCollection Tasks
        {
            get { return new TaskCollection(StorePath); }
        }

        /// <summary>
        /// A folder that already exists is simply returned here, unlike the library, which throws
        /// when called with only a name for a folder that already exists.
        /// </summary>
        public TaskFolder CreateFolder(string subFolderName)
        {
            string path = Path.Combine(StorePath, subFolderName);
            Directory.CreateDirectory(path);
            return new TaskFolder(subFolderName, path);
        }

        /// <summary>Stores the definition under that name, replacing a task of the same name.</summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            string file = TaskCollection.TaskFile(StorePath, path);
            definition.ToXml().Save(file);
            return new Task(path, file);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            string file = TaskCollection.TaskFile(StorePath, name);
            if (!File.Exists(file))
            {
                if (exceptionOnNotExists)
                {
                    throw new FileNotFoundException("No task named " + name + " in folder " + Name, file);
                }
                return;
            }
            File.Delete(file);
        }
    }

    public sealed class TaskFolderCollection : IEnumerable<TaskFolder>
    {
        private readonly string _storePath;

        internal TaskFolderCollection(string storePath)
        {
            _storePath = storePath;
        }

        public bool Exists(string folderName)
        {
            return Directory.Exists(Path.Combine(_storePath, folderName));
        }

        public IEnumerator<TaskFolder> GetEnumerator()
        {
            return Directory.GetDirectories(_storePath)
                .Select(d => new TaskFolder(Path.GetFileName(d), d))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class TaskCollection : IEnumerable<Task>
    {
        private const string Extension = ".xml";
        private readonly string _storePath;

        internal TaskCollection(string storePath)
        {
            _storePath = storePath;
        }

        internal static string TaskFile(string storePath, string taskName)
        {
            return Path.Combine(storePath, taskName + Extension);
        }

        public bool Exists(string taskName)
        {
            return File.Exists(TaskFile(_storePath, taskName));
        }

        public IEnumerator<Task> GetEnumerator()
        {
            return Directory.GetFiles(_storePath, "*" + Extension)
                .Select(f => new Task(Path.GetFileNameWithoutExtension(f), f))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Task
    {
        private readonly string _file;
        private TaskDefinition _definition;

        internal Task(string name, string file)
        {
            Name = name;
            _file = file;
        }

        public string Name { get; private set; }

        /// <summary>The definition as stored in the task's file (read on first use).</summary>
        public TaskDefinition Definition
        {
            get
            {
                if (_definition == null)
                {
                    _definition = TaskDefinition.FromXml(XDocument.Load(_file));
                }
                return _definition;
            }
        }
    }

    public sealed class TaskDefinition
    {
        internal TaskDefinition()
        {
            RegistrationInfo = new TaskRegistrationInfo();
            Settings = new TaskSettings();
            Triggers = new TriggerCollection();
            Actions = new ActionCollection();
        }

        public TaskRegistrationInfo RegistrationInfo { get; private set; }

        public TaskSettings Settings { get; private set; }

        public TriggerCollection Triggers { get; private set; }

        public ActionCollection Actions { get; private set; }

        internal XDocument ToXml()
        {
            var s = Settings;
            return new XDocument(new XElement("Task",
                new XElement("Description", RegistrationInfo.Description),
                new XElement("Settings",
                    new XAttribute("Enabled", s.Enabled),
                    new XAttribute("RunOnlyIfIdle", s.RunOnlyIfIdle),
                    new XAttribute("RunOnlyIfNetworkAvailable", s.RunOnlyIfNetworkAvailable),
                    new XAttribute("StopIfGoingOnBatteries", s.StopIfGoingOnBatteries),
                    new XAttribute("StartWhenAvailable", s.StartWhenAvailable),
                    new XAttribute("WakeToRun", s.WakeToRun),
                    new XAttribute("AllowHardTerminate", s.AllowHardTerminate),
                    new XAttribute("StopOnIdleEnd", s.IdleSettings.StopOnIdleEnd)),
                new XElement("Triggers", Triggers.Select(t => new XElement("TimeTrigger",
                    new XAttribute("StartBoundary", t.StartBoundary.ToString("o", CultureInfo.InvariantCulture)),
                    new XAttribute("Enabled", t.Enabled)))),
                new XElement("Actions", Actions.Select(a => new XElement("Exec",
                    new XElement("Path", a.Path),
                    new XElement("Arguments", a.Arguments),
                    new XElement("WorkingDirectory", a.WorkingDirectory))))));
        }

        internal static TaskDefinition FromXml(XDocument doc)
        {
            var td = new TaskDefinition();
            XElement task = doc.Root;
            td.RegistrationInfo.Description = NullIfEmpty(task.Element("Description"));

            XElement s = task.Element("Settings");
            td.Settings.Enabled = (bool)s.Attribute("Enabled");
            td.Settings.RunOnlyIfIdle = (bool)s.Attribute("RunOnlyIfIdle");
            td.Settings.RunOnlyIfNetworkAvailable = (bool)s.Attribute("RunOnlyIfNetworkAvailable");
            td.Settings.StopIfGoingOnBatteries = (bool)s.Attribute("StopIfGoingOnBatteries");
            td.Settings.StartWhenAvailable = (bool)s.Attribute("StartWhenAvailable");
            td.Settings.WakeToRun = (bool)s.Attribute("WakeToRun");
            td.Settings.AllowHardTerminate = (bool)s.Attribute("AllowHardTerminate");
            td.Settings.IdleSettings.StopOnIdleEnd = (bool)s.Attribute("StopOnIdleEnd");

            foreach (XElement t in task.Element("Triggers").Elements("TimeTrigger"))
            {
                var trigger = new TimeTrigger();
                trigger.StartBoundary = DateTime.Parse((string)t.Attribute("StartBoundary"),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                trigger.Enabled = (bool)t.Attribute("Enabled");
                td.Triggers.Add(trigger);
            }

            foreach (XElement a in task.Element("Actions").Elements("Exec"))
            {
                td.Actions.Add(new ExecAction(NullIfEmpty(a.Element("Path")),
                    NullIfEmpty(a.Element("Arguments")), NullIfEmpty(a.Element("WorkingDirectory"))));
            }
            return td;
        }

        // A null string is written as an empty element and read back as null.
        private static string NullIfEmpty(XElement e)
        {
            string value = (string)e;
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public sealed class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    /// <summary>Flags kept with the task. A new definition is enabled and has every other flag
    /// off; TaskScheduleManager sets each flag it relies on.</summary>
    public sealed class TaskSettings
    {
        /// <summary>
        /// AllowHardTerminate, StopIfGoingOnBatteries and IdleSettings.StopOnIdleEnd start off
        /// here, unlike the library, where a new definition has all three on.
        /// </summary>
        internal TaskSettings()
        {
            Enabled = true;
            IdleSettings = new IdleSettings();
        }

        public bool Enabled { get; set; }

        public bool RunOnlyIfIdle { get; set; }

        public bool RunOnlyIfNetworkAvailable { get; set; }

        public bool StopIfGoingOnBatteries { get; set; }

        public bool StartWhenAvailable { get; set; }

        public bool WakeToRun { get; set; }

        public bool AllowHardTerminate { get; set; }

        public IdleSettings IdleSettings { get; private set; }
    }

    public sealed class IdleSettings
    {
        public bool StopOnIdleEnd { get; set; }
    }

    public abstract class Trigger
    {
        protected Trigger()
        {
            Enabled = true;
        }

        public DateTime StartBoundary { get; set; }

        public bool Enabled { get; set; }
    }

    /// <summary>A trigger that fires once at StartBoundary.</summary>
    public sealed class TimeTrigger : Trigger
    {
    }

    public sealed class TriggerCollection : IEnumerable<Trigger>
    {
        private readonly List<Trigger> _triggers = new List<Trigger>();

        internal TriggerCollection()
        {
        }

        public int Count
        {
            get { return _triggers.Count; }
        }

        public void Add(Trigger trigger)
        {
            _triggers.Add(trigger);
        }

        public IEnumerator<Trigger> GetEnumerator()
        {
            return _triggers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Starts a program: its path, arguments and working directory (either may be null).</summary>
    public sealed class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }
    }

    public sealed class ActionCollection : IEnumerable<ExecAction>
    {
        private readonly List<ExecAction> _actions = new List<ExecAction>();

        internal ActionCollection()
        {
        }

        public void Add(ExecAction action)
        {
            _actions.Add(action);
        }

        public IEnumerator<ExecAction> GetEnumerator()
        {
            return _actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
