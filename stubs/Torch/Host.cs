// Stand-in for the plugin host (Torch): the plugin base class, the host with its managers, session and
// whitelist settings. Only the members the plugin calls, plus what the example host needs to drive them.
using System;
using System.Collections.Generic;
using System.Linq;
using Torch.API;
using Torch.API.Session;

namespace Torch.API
{
    public interface ITorchBase
    {
        ManagerCollection Managers { get; }
        ITorchSession CurrentSession { get; }
    }

    /// <summary>The host's or a session's managers, found by type.</summary>
    public class ManagerCollection
    {
        private readonly List<object> _managers = new List<object>();

        public void Add(object manager) => _managers.Add(manager);

        public T GetManager<T>() where T : class => _managers.OfType<T>().FirstOrDefault();
    }
}

namespace Torch.API.Plugins
{
    /// <summary>
    /// A plugin with a settings page; the host asks it for its UserControl through GetControl. The method is
    /// left out here: matching the plugin's GetControl to it makes .NET 10 load WPF, which is not on this
    /// machine, and nothing here opens the page.
    /// </summary>
    public interface IWpfPlugin
    {
    }
}

namespace Torch
{
    public abstract class TorchPluginBase
    {
        public ITorchBase Torch { get; private set; }
        public string StoragePath { get; set; }

        public virtual void Init(ITorchBase torch) => Torch = torch;
    }

    public class TorchConfig
    {
        public bool EnableWhitelist { get; set; }
        public List<ulong> Whitelist { get; set; } = new List<ulong>();
    }

    public class TorchBase : ITorchBase
    {
        public static TorchBase Instance { get; private set; }

        public TorchBase() => Instance = this;

        public TorchConfig Config { get; } = new TorchConfig();
        public ManagerCollection Managers { get; } = new ManagerCollection();
        public ITorchSession CurrentSession { get; set; }

        /// <summary>The host has no game thread here, so the action runs at once on the caller's.</summary>
        public void Invoke(Action action) => action();
    }
}
