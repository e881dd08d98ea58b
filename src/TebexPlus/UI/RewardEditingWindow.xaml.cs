/*
 * WPF window for creating or editing a perk reward. The constructor chooses between a new reward,
 * a copy of one that has no product, or editing a reward in place. The Loaded handler fills the
 * product list and binds the reward grid to the matching Rewards collection, and the grid buttons
 * add and remove Reward rows in that collection. The save button checks the perk fields, writes
 * the result into the plugin config and saves it. Row inputs and perk inputs are checked
 * separately, so rows can be added before a product is chosen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NLog;
using TebexPlus.Types;
using VRage.Collections;

namespace TebexPlus.TebexPlus.UI
{
    public partial class RewardEditingWindow : Window
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The reward passed in, or null for a new one. In the in-place edit path, Save replaces it
        /// in the config list by index.
        /// </summary>
        public PerkReward SelectedPerkReward;

        /// <summary>
        /// Only a null constructor argument leaves this true, and then Save appends a new reward
        /// instead of replacing or copying one.
        /// </summary>
        private bool IsNewPerkReward { get; set; } = true;
        /// <summary>
        /// Set only when the given reward has no product. Its separate Rewards collection is what
        /// the grid then edits.
        /// </summary>
        public PerkReward ClonedPerkReward = null;
        /// <summary>
        /// The collection shown in the grid and stored by Save. The empty default is kept only for
        /// a new reward.
        /// </summary>
        private ObservableCollection<Reward> _rewards = new ObservableCollection<Reward>(); 

        public RewardEditingWindow(PerkReward perkReward = null)
        {
            try
            {
                // The product list and the grid are filled on Loaded, after InitializeComponent
                // has created the controls.
                this.Loaded += RewardEditingWindow_OnLoaded;
                
                if (perkReward != null)
                {
                    // Binds the window's fields to the given reward.
                    DataContext = perkReward;
                    SelectedPerkReward = perkReward;

                    if (perkReward.Product == null)
                    {
                        // A reward with no product is copied rather than edited, and Save adds the
                        // copy as another config entry.
                        ClonedPerkReward = Clone();
                        IsNewPerkReward = false;
                    }
                    else
                    {
                        SelectedPerkReward = perkReward;
                        IsNewPerkReward = false;
                    }
                }

                InitializeComponent();
            }
            catch (Exception e)
            {
                // Any constructor error is shown to the user instead of thrown, which leaves a
                // partly built window.
                MessageBox.Show(e.ToString());
            }
        }

        private void RewardEditingWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Every cached product becomes a combo box item. The combo shows ProductName but holds
            // the ProductData object, which IsValidInputs reads back through SelectedItem.
            List<ProductData> list = PluginMain.ProductDataCache;
            if (ProductIdComboBox == null) Log.Info("ProductIdComboBox is null");
            foreach (ProductData product in list)
            {
                ProductIdComboBox.Items.Add(product);
            }

            ProductIdComboBox.DisplayMemberPath = "ProductName";
            ProductIdComboBox.Items.Refresh();
            
            // The copy takes priority over the selected reward. When editing in place, the grid
            // uses the selected reward's own collection, so adds and removes change it at once,
            // even before Save.
            if (ClonedPerkReward != null)
            {
                _rewards = ClonedPerkReward.Rewards;
            }
            else if (SelectedPerkReward != null)
            {
                _rewards = SelectedPerkReward.Rewards;
            }

            RewardsDataGrid.ItemsSource = _rewards;
        }


        private void AddToGridButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in order, and the first failure shows a warning and adds nothing.
                if (string.IsNullOrWhiteSpace(ItemNameTextBox.Text))
                {
                    MessageBox.Show("Please enter an item name.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The selected value must be a defined ItemType member before it is cast below.
                if (ItemTypeComboBox.SelectedValue == null || !Enum.IsDefined(typeof(ItemType), ItemTypeComboBox.SelectedValue))
                {
                    MessageBox.Show("Please select a valid item type.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!int.TryParse(MinAmountTextBox.Text, out int minAmount))
                {
                    MessageBox.Show("Please enter a valid minimum amount.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!int.TryParse(MaxAmountTextBox.Text, out int maxAmount))
                {
                    MessageBox.Show("Please enter a valid maximum amount.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Equal amounts pass, e.g. 5 and 5, and negative values are not refused here.
                if (maxAmount < minAmount)
                {
                    MessageBox.Show("Maximum amount cannot be less than minimum amount.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Chance must parse and lie in 0 to 1 inclusive. For example, 0.25 and 1 pass,
                // while 1.5 and -0.1 are refused. float.TryParse follows the current culture's
                // decimal separator.
                if (!(float.TryParse(ChanceToDropTextBox.Text, out float chanceToDrop) && !(chanceToDrop < 0) &&
                      !(chanceToDrop > 1)))
                {
                    MessageBox.Show("Chance to drop is not a valid float.", "Error", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                Reward reward = new Reward
                {
                    ItemName = ItemNameTextBox.Text,
                    ItemType = (ItemType)ItemTypeComboBox.SelectedValue,
                    MinAmount = minAmount,
                    MaxAmount = maxAmount,
                    ChanceToDrop = chanceToDrop
                };

                _rewards.Add(reward);
                // Refreshing redraws the grid so the new row shows.
                RewardsDataGrid.Items.Refresh();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Checks only the perk-level inputs and stops at the first bad field with a message. Item
        /// name and type are passed out as read, both amounts always come out as 0, and any integer
        /// is accepted for the four date parts.
        /// </summary>
        private bool IsValidInputs(out string itemName, out ItemType itemType, out int minAmount, out int maxAmount, out ProductData selectedProduct, out TimeRestriction timeRestriction, out int extraHangarSlots)
        {
            itemName = ItemNameTextBox.Text;
            // A selection that is not an ItemType yields the enum's default, Component.
            itemType = (ItemTypeComboBox.SelectedValue as ItemType?).GetValueOrDefault();
            minAmount = maxAmount = 0;
            selectedProduct = ProductIdComboBox.SelectedItem as ProductData;
            extraHangarSlots = 0;
            timeRestriction = new TimeRestriction();

            if (selectedProduct == null)
            {
                MessageBox.Show("Product is not selected.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            if (!int.TryParse(HourTextBox.Text, out int hour))
            {
                MessageBox.Show("Hour is not a valid integer.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            if (!int.TryParse(DayTextBox.Text, out int day))
            {
                MessageBox.Show("Day is not a valid integer.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            if (!int.TryParse(MonthTextBox.Text, out int month))
            {
                MessageBox.Show("Month is not a valid integer.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            if (!int.TryParse(YearTextBox.Text, out int year))
            {
                MessageBox.Show("Year is not a valid integer.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            if (!int.TryParse(ExtraHangarSlotsTextBox.Text, out extraHangarSlots))
            {
                MessageBox.Show("Extra Hangar Slots is not a valid integer.", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            timeRestriction.Hour = hour;
            timeRestriction.Day = day;
            timeRestriction.Month = month;
            timeRestriction.Year = year;
            
            return true;
        }

        private void SaveExitButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Invalid input keeps the window open, and valid input ends in saving and closing.
            if (IsValidInputs(out string itemName, out ItemType itemType, out int minAmount, out int maxAmount,
                    out ProductData selectedProduct, out TimeRestriction timeRestriction, out int extraHangarSlots))
            {
                PerkReward perkReward = new PerkReward()
                {
                    Product = selectedProduct,
                    TimeRestriction = timeRestriction,
                    Rewards = _rewards,
                    CanAccumulate = CanAccumulateCheckBox.IsChecked ?? false,
                    SingleUse = SingleUseCheckBox.IsChecked ?? false,
                    GrantsWhitelist = GrantWhitelistCheckBox.IsChecked ?? false,
                    HangarSlotBoost = extraHangarSlots
                };

                // There are three outcomes. A new reward is appended. A copy is appended with the
                // chosen product but its other settings taken from the copy. An existing reward is
                // replaced at its index by the reward built from the form.
                if (IsNewPerkReward)
                {
                    PluginMain.Instance.Config.PerkRewards.Add(perkReward);
                }
                else if (ClonedPerkReward != null)
                {
                    Log.Warn("Saving cloned perk reward");
                    ClonedPerkReward.Product = ProductIdComboBox.SelectedItem as ProductData;
                    PluginMain.Instance.Config.PerkRewards.Add(ClonedPerkReward);
                }
                else
                {
                    // Replacing needs the selected reward to still be in the list. Otherwise only
                    // an error is logged, yet the config is still saved and the window still
                    // closes.
                    if (SelectedPerkReward != null && PluginMain.Instance.Config.PerkRewards.Contains(SelectedPerkReward))
                    {
                        int index = PluginMain.Instance.Config.PerkRewards.IndexOf(SelectedPerkReward);
                        PluginMain.Instance.Config.PerkRewards[index] = perkReward;
                    }
                    else
                    {
                        Log.Error("SelectedPerkReward was not found in the list or is null.");
                    }
                }

                // Saves the config after any of the three branches.
                PluginMain.Instance.Save();

                Close();
            }
        }

        private void RewardsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fills the entry boxes from the clicked row so it can be changed and added again.
            // Deselection events carry no added items and are ignored.
            if (e.AddedItems.Count <= 0) return;
            if (!(e.AddedItems[0] is Reward reward)) return;
            ItemNameTextBox.Text = reward.ItemName;
            ItemTypeComboBox.SelectedValue = reward.ItemType;
            MinAmountTextBox.Text = reward.MinAmount.ToString();
            MaxAmountTextBox.Text = reward.MaxAmount.ToString();
        }

        private void RemoveFromGridButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless a Reward row is selected. The row is removed from the
            // collection the grid shows, so when editing in place it also leaves the original
            // reward.
            if (!(RewardsDataGrid.SelectedItem is Reward reward)) return;
            _rewards.Remove(reward);
            RewardsDataGrid.Items.Refresh();
        }

        /// <summary>
        /// Builds a fresh collection holding the selected reward's entries, so adding or removing
        /// rows does not touch the original's list. Every setting but the rewards is copied as is.
        /// </summary>
        public PerkReward Clone()
        {
            ObservableCollection<Reward> rewards = new ObservableCollection<Reward>();
            
            
                foreach (Reward r in SelectedPerkReward.Rewards)
                {
                    rewards.Add(r);
                }

            return new PerkReward
            {
                Product = SelectedPerkReward.Product,
                TimeRestriction = SelectedPerkReward.TimeRestriction,
                Rewards = rewards,
                CanAccumulate = SelectedPerkReward.CanAccumulate,
                SingleUse = SelectedPerkReward.SingleUse,
                GrantsWhitelist = SelectedPerkReward.GrantsWhitelist,
                HangarSlotBoost = SelectedPerkReward.HangarSlotBoost,
            };
        }
    }
}
