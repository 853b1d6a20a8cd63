// Stand-in for Windows' Task Scheduler service, which the TaskScheduler package drives and which
// these machines lack. Each registered task is a JSON file <name>.json holding its definition,
// kept in a folder tree whose root is the folder that the environment variable
// TASK_SCHEDULER_PATH names (by default "Tasks" under the common application data folder).
// A subfolder stands for a task folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskCreation
    {
        CreateOrUpdate = 6
    }

    public enum TaskLogonType
    {
        None = 0
    }

    public class Trigger
    {
        public DateTime StartBoundary { get; set; }
    }

    public class TaskDefinition
    {
        public List<Trigger> Triggers { get; set; } = new List<Trigger>();
    }

    public class Task
    {
        internal Task(string path)
        {
            Definition = JsonConvert.DeserializeObject<TaskDefinition>(File.ReadAllText(path));
        }

        public TaskDefinition Definition { get; private set; }
    }

    public class TaskFolder
    {
        private readonly string directory;

        internal TaskFolder(string directory)
        {
            this.directory = directory;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            string path = Path.Combine(directory, name + ".json");
            if (!File.Exists(path))
            {
                if (exceptionOnNotExists)
                {
                    throw new FileNotFoundException("The task does not exist.", name);
                }
                return;
            }
            File.Delete(path);
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string userId,
            string password = null, TaskLogonType logonType = TaskLogonType.None, string sddl = null)
        {
            string file = Path.Combine(directory, path + ".json");
            Directory.CreateDirectory(directory);
            File.WriteAllText(file, JsonConvert.SerializeObject(definition));
            return new Task(file);
        }
    }

    public class TaskService
    {
        private readonly string root = Environment.GetEnvironmentVariable("TASK_SCHEDULER_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tasks");

        public Task FindTask(string name, bool searchAllFolders = true)
        {
            if (!Directory.Exists(root))
            {
                return null;
            }
            string file = Directory.EnumerateFiles(root, name + ".json",
                searchAllFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).FirstOrDefault();
            return file == null ? null : new Task(file);
        }

        public TaskFolder GetFolder(string folderName)
        {
            return new TaskFolder(Path.Combine(root, folderName.Trim('\\').Replace('\\', Path.DirectorySeparatorChar)));
        }
    }
}
