// Stand-in for the host's session manager: a world session loads and unloads, and the plugin hears
// each state through SessionStateChanged.
using System;
using Torch.API;
using Torch.API.Session;

namespace Torch.API.Session
{
    public enum TorchSessionState
    {
        Loading,
        Loaded,
        Unloading,
        Unloaded
    }

    public interface ITorchSession
    {
        ManagerCollection Managers { get; }
    }
}

namespace Torch.Session
{
    public class TorchSession : ITorchSession
    {
        public ManagerCollection Managers { get; } = new ManagerCollection();
    }

    public class TorchSessionManager
    {
        private readonly TorchBase _torch;

        public TorchSessionManager(TorchBase torch) => _torch = torch;

        public event Action<ITorchSession, TorchSessionState> SessionStateChanged;

        /// <summary>CurrentSession is set before Loading is raised, so handlers can reach its managers.</summary>
        public void Load(TorchSession session)
        {
            _torch.CurrentSession = session;
            SessionStateChanged?.Invoke(session, TorchSessionState.Loading);
            SessionStateChanged?.Invoke(session, TorchSessionState.Loaded);
        }

        public void Unload()
        {
            var session = _torch.CurrentSession;
            SessionStateChanged?.Invoke(session, TorchSessionState.Unloading);
            SessionStateChanged?.Invoke(session, TorchSessionState.Unloaded);
            _torch.CurrentSession = null;
        }
    }
}
