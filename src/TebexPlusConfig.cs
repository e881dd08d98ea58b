/*
 * Holds the plugin settings as a Torch view model: each property stores into its backing field
 * through SetValue, and the settings control binds directly to this object as its data context.
 */
using Newtonsoft.Json.Linq;
using Torch;
using VRage.Collections;
using NLog;
using Newtonsoft.Json;
using System.Xml.Serialization;

using TebexPlus.Types;

namespace TebexPlus
{
    public class TebexPlusConfig : ViewModel
    {
        /// <summary>
        /// When on, the claim and list commands write extra Warn-level trace lines.
        /// </summary>
        private bool _debugMode = false;

        public bool DebugMode
        {
            get => _debugMode;
            set => SetValue(ref _debugMode, value);
        }
        
        private bool _enableConveyorSorterPatch = true;

        public bool EnableConveyorSorterPatch
        {
            get => _enableConveyorSorterPatch;
            set => SetValue(ref _enableConveyorSorterPatch, value);
        }
        
        private string _apiKey = "";

        public string ApiKey
        {
            get => _apiKey;
            set => SetValue(ref _apiKey, value);
        }

        /// <summary>
        /// The perk list searched by the claim and list commands and edited from the control's
        /// grid.
        /// </summary>
        private ObservableCollection<PerkReward> _perkRewards = [];

        public ObservableCollection<PerkReward> PerkRewards
        {
            get => _perkRewards;
            set => SetValue(ref _perkRewards, value);
        }
        
        private bool _jumpdriveInhibitor = false;
        public bool JumpdriveInhibitor
        {
            get => _jumpdriveInhibitor;
            set => SetValue(ref _jumpdriveInhibitor, value);
        }
    }
}
