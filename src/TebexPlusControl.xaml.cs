/*
 * Code-behind for the plugin's settings tab: it binds the controls to the plugin config and opens
 * a modal reward editor to add, clone or edit perks. Removing a perk deletes it from the config
 * collection and saves at once, while this code does not save changes made in the editor window.
 * The grid's selection handler records the last selected perk, which the clone button copies, and
 * enables the remove button.
 */
using System.Windows;
using System.Windows.Controls;

using NLog;
using NLog.Fluent;


using TebexPlus.TebexPlus.UI;
using TebexPlus.WebAPI;

namespace TebexPlus
{
    public partial class TebexPlusControl
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by the public constructor.
        /// </summary>
        private PluginMain Plugin { get; }
        
        /// <summary>
        /// Kept even after the grid selection is cleared, so clone still copies the perk that was
        /// last selected.
        /// </summary>
        private PerkReward _lastClickedPerk = null;

        /// <summary>
        /// Chained by the public constructor so the XAML is loaded before the plugin and data
        /// context are set.
        /// </summary>
        private TebexPlusControl()
        {
            InitializeComponent();
        }

        public TebexPlusControl(PluginMain plugin) : this()
        {
            Plugin = plugin;
            DataContext = plugin.Config;
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            Plugin.Save();
        }

        private void AddOrEditPerk_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passing null opens the editor for a new perk.
                var window = new RewardEditingWindow(null) { ShowInTaskbar = true, Topmost = true };
                window.ShowDialog();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        private void RewardItemType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void RemovePerk_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PerkRewards.SelectedItem == null)
                    return;

                var selectedPerkReward = (PerkReward)PerkRewards.SelectedItem;

                var perkRewardCollection = Plugin.Config.PerkRewards;

                if (perkRewardCollection != null)
                {
                    perkRewardCollection.Remove(selectedPerkReward);
                }
                else
                {
                    Plugin.Config.PerkRewards.Remove(selectedPerkReward);
                    PerkRewards.ItemsSource = null;
                    PerkRewards.ItemsSource = Plugin.Config.PerkRewards;
                }

                // Saved straight away so the removal is persisted; the button stays disabled until
                // another row is selected.
                PluginMain.Instance.Save();
                RemovePerk.IsEnabled = false;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        private void PerkRewards_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            // The event also fires when the selection is cleared; then nothing changes and the
            // remove button keeps its state.
            if (dataGrid.SelectedItem is PerkReward perk)
            {
                _lastClickedPerk = perk;
                RemovePerk.IsEnabled = true;
            }
        }

        private void ClonePerk_OnClick(object sender, RoutedEventArgs e)
        {
            if (_lastClickedPerk == null)
                return;

            var perk = _lastClickedPerk;

            // The clone has no product, so it must be given one in the editor. Rewards is the same
            // collection instance as the source; the editor copies it before any row is added or
            // removed.
            var clonePerk = new PerkReward
            {
                Product = null,
                TimeRestriction = perk.TimeRestriction,
                Rewards = perk.Rewards,
                CanAccumulate = perk.CanAccumulate,
                SingleUse = perk.SingleUse,
                GrantsWhitelist = perk.GrantsWhitelist,
                HangarSlotBoost = perk.HangarSlotBoost
            };

            try
            {
                var window = new RewardEditingWindow(clonePerk)
                {
                    ShowInTaskbar = true,
                    Topmost = true
                };
                window.ShowDialog();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        private void EditPerk_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank editor is built first; when a row is selected it is replaced by one
                // built around that perk, so the SelectedPerkReward assignment goes to the
                // replaced window. With no selection, the blank editor still opens after the error
                // is logged.
                var window = new RewardEditingWindow(null);

                var perkReward = (PerkReward)PerkRewards.SelectedItem;

                if (perkReward != null)
                {
                    window.SelectedPerkReward = perkReward;
                    window = new RewardEditingWindow(perkReward);
                }
                else
                {
                    Log.Error("Selected perk is null");
                }

                // Set after the possible replacement so they apply to the window that is actually
                // shown.
                window.ShowInTaskbar = true;
                window.Topmost = true;

                window.ShowDialog();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
    }
}
