// Plain stand-in for ArcGIS Pro's add-in framework, part of the host program, which can't be had
// here. Like the host, it reads the add-in's Config.daml beside the add-in's DLL and creates the
// module and the plug-ins by class name; a plug-in wrapper is also the command that the host runs
// by id: it clicks a button or makes a tool current. Queued tasks run in order on one worker.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework.Contracts;
using Module = ArcGIS.Desktop.Framework.Contracts.Module;

namespace ArcGIS.Desktop.Framework
{
    public interface IPlugInWrapper
    {
        object LargeImage { get; set; }
    }

    internal class PlugInWrapper : IPlugInWrapper, ICommand
    {
        private readonly string id;
        private readonly XElement control;
        private PlugIn plugIn;

        internal PlugInWrapper(string id, XElement control)
        {
            this.id = id;
            this.control = control;
        }

        public object LargeImage { get; set; }
        internal bool IsTool => control.Name.LocalName == "tool";

        /// <summary>The plug-in, created on first use.</summary>
        internal PlugIn PlugIn
        {
            get
            {
                if (plugIn == null)
                {
                    plugIn = (PlugIn)FrameworkApplication.Create(control);
                    plugIn.wrapper = this;
                }
                return plugIn;
            }
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            if (IsTool) FrameworkApplication.SetCurrentToolAsync(id).Wait();
            else ((Button)PlugIn).OnClick();
        }
    }

    public static class FrameworkApplication
    {
        private static XElement manifest;
        private static Assembly addIn;
        private static readonly Dictionary<string, Module> modules = new Dictionary<string, Module>();
        private static readonly Dictionary<string, PlugInWrapper> wrappers = new Dictionary<string, PlugInWrapper>();

        /// <summary>The id of the current tool.</summary>
        public static string CurrentTool { get; private set; }

        /// <summary>The element of the add-in's Config.daml that declares the id, or null.</summary>
        private static XElement Find(string id)
        {
            lock (modules)
            {
                if (manifest == null)
                {
                    manifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml"));
                    addIn = Assembly.Load(Path.GetFileNameWithoutExtension((string)manifest.Attribute("defaultAssembly")));
                }
                return manifest.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id && e.Attribute("className") != null);
            }
        }

        internal static object Create(XElement declaration)
        {
            Type type = addIn.GetType((string)manifest.Attribute("defaultNamespace") + "." + (string)declaration.Attribute("className"), true);
            return Activator.CreateInstance(type, true);
        }

        public static Module FindModule(string id)
        {
            XElement declaration = Find(id);
            lock (modules)
            {
                if (!modules.TryGetValue(id, out Module module) && declaration?.Name.LocalName == "insertModule")
                    modules[id] = module = (Module)Create(declaration);
                return module;
            }
        }

        /// <summary>The wrapper of a button or tool the manifest declares, or null.</summary>
        public static IPlugInWrapper GetPlugInWrapper(string id, bool createIfNotFound = false)
        {
            XElement declaration = Find(id);
            lock (wrappers)
            {
                if (!wrappers.TryGetValue(id, out PlugInWrapper wrapper) && declaration != null && declaration.Name.LocalName != "insertModule")
                    wrappers[id] = wrapper = new PlugInWrapper(id, declaration);
                return wrapper;
            }
        }

        /// <summary>Makes the tool current, creating it the first time; false when no tool has the id.</summary>
        public static Task<bool> SetCurrentToolAsync(string id)
        {
            if (!(GetPlugInWrapper(id) is PlugInWrapper wrapper) || !wrapper.IsTool) return Task.FromResult(false);
            _ = wrapper.PlugIn;
            CurrentTool = id;
            return Task.FromResult(true);
        }

        /// <summary>The host's part when ArcGIS Pro closes: every module found that can unload is unloaded.</summary>
        public static void Close()
        {
            lock (modules)
            {
                foreach (Module module in modules.Values)
                    if (module.CanUnload()) module.Uninitialize();
                modules.Clear();
            }
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class PlugIn
    {
        internal IPlugInWrapper wrapper;

        public object LargeImage
        {
            get => wrapper?.LargeImage;
            set { if (wrapper != null) wrapper.LargeImage = value; }
        }
    }

    public abstract class Button : PlugIn
    {
        protected internal virtual void OnClick() { }
        protected internal virtual void OnUpdate() { }
    }

    public abstract class Module
    {
        protected internal virtual bool Initialize() => true;
        protected internal virtual bool CanUnload() => true;
        protected internal virtual void Uninitialize() { }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    /// <summary>Runs actions one after another on a single worker thread, in the order queued.</summary>
    public static class QueuedTask
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        static QueuedTask()
        {
            new Thread(() => { foreach (Action action in queue.GetConsumingEnumerable()) action(); }) { IsBackground = true, Name = "QueuedTask" }.Start();
        }

        public static Task Run(Action action, TaskCreationOptions creationFlags = TaskCreationOptions.None)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception exc) { done.SetException(exc); }
            });
            return done.Task;
        }
    }
}
