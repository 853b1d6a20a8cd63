// Stand-in for the printer maker's telemetry client and the telemetry service behind it. Each
// post made after startup and opt-in is appended, with its schema and all its fields as they are
// at the post, as one JSON line to telemetry-posts.jsonl in Settings.LocalSettingsSubfolder.
// Every call completes before it returns.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using HP.PdsmqManaged.Core;
using HP.PdsmqManaged.Core.Utils;
using HP.PdsmqManaged.Extra.Eventing;
using HP.PdsmqManaged.Extra.Eventing.SessionTracker;
using Newtonsoft.Json;

namespace HP.PdsmqManaged.Core.Utils
{
    public static class Settings
    {
        public static string LocalSettingsSubfolder { get; set; }
    }
}

namespace HP.PdsmqManaged.Core
{
    public class EventingEvent
    {
        internal EventingEvent(string name, GenericForm form)
        {
            Name = name;
            Form = form;
        }

        internal string Name { get; private set; }
        internal GenericForm Form { get; private set; }
    }
}

namespace HP.PdsmqManaged.Extra.Eventing
{
    public class GenericForm
    {
        public GenericForm(string schema, Dictionary<string, string> fields)
        {
            Schema = schema;
            Fields = fields;
        }

        internal string Schema { get; private set; }
        internal Dictionary<string, string> Fields { get; private set; }
    }

    public static class EventingActors
    {
        public static readonly EventingActor EventingUser = new EventingActor("EventingUser");
    }

    public class EventingActor
    {
        private readonly string name;

        internal EventingActor(string name)
        {
            this.name = name;
        }

        public EventingEvent Submitted(GenericForm form)
        {
            return new EventingEvent(name + ".Submitted", form);
        }
    }
}

namespace HP.PdsmqManaged.Extra.Eventing.SessionTracker
{
    public class OnRamp
    {
        public enum HowType { Programmatic }
        public enum WhyType { Unknown }

        public OnRamp(HowType how, WhyType why)
        {
        }
    }
}

namespace HP.PdsmqManaged.Extra.Tracking
{
    public class AutoTracker
    {
        public static readonly AutoTracker Instance = new AutoTracker();
        private bool optedIn;

        public bool IsStarted { get; private set; }

        public Task<bool> StartupAsync(string applicationName, OnRamp onRamp)
        {
            IsStarted = Directory.Exists(Settings.LocalSettingsSubfolder);
            return Task.FromResult(IsStarted);
        }

        public Task SetUserOptInAsync(bool optIn)
        {
            optedIn = optIn;
            return Task.CompletedTask;
        }

        public Task PostEventAsync(EventingEvent eventingEvent)
        {
            return Post(new { @event = eventingEvent.Name, schema = eventingEvent.Form.Schema, data = eventingEvent.Form.Fields });
        }

        public Task PostDataAsync(Dictionary<string, string> data, string schema)
        {
            return Post(new { schema, data });
        }

        private Task Post(object line)
        {
            if (IsStarted && optedIn)
            {
                File.AppendAllText(Path.Combine(Settings.LocalSettingsSubfolder, "telemetry-posts.jsonl"), JsonConvert.SerializeObject(line) + "\n");
            }
            return Task.CompletedTask;
        }
    }
}
