/*
 * Lets the user pick several game presets from a searchable grid of icon cards and returns the
 * chosen ones. On load it fetches the global presets from the API service, wraps each one in a
 * selectable item, and starts loading icons in the background. Searching swaps the list's items
 * source for a filtered view of the same item objects, so selections survive filtering. The count,
 * confirm button and placeholder are always recomputed from the full list. Confirm copies the
 * selected items into SelectedPresets and closes with a true dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelsaNex.Client.Models;

namespace PelsaNex.Client.Views
{
    public partial class GameSelectWindow : Window
    {
        /// <summary>
        /// Holds every loaded preset. Filtering and the selected count both work from this list,
        /// never from the displayed subset.
        /// </summary>
        private List<GamePresetItem> _allPresets = new();
        public List<GamePresetItem> SelectedPresets { get; private set; } = new();

        public GameSelectWindow()
        {
            InitializeComponent();
            Loaded += async (_, _) =>
            {
                try
                {
                    var apiService = PelsaNex.Client.Services.ApiService.Instance;
                    if (apiService != null) 
                    {
                        var presetsResult = await apiService.GetGlobalGamePresetsAsync();
                        // Item1 is the success flag and Item2 the list. On failure or a null list,
                        // _allPresets stays empty and the grid still renders with no cards.
                        if (presetsResult.Item1 && presetsResult.Item2 != null)
                        {
                            _allPresets = presetsResult.Item2
                                .Select(p => new GamePresetItem { Preset = p })
                                .ToList();
                            // Not awaited, so the grid appears at once and icons fill in as each
                            // download finishes.
                            _ = LoadIconsAsync(_allPresets);
                        }
                    }
                    UpdateGamePresetGrid("");
                }
                catch
                {
                    // 最后一道防线：不管发生什么，都强制渲染 UI，绝不卡死转圈
                    _allPresets = new List<GamePresetItem>();
                    UpdateGamePresetGrid("");
                }
            };
        }

        /// <summary>
        /// Icons load one at a time in list order, and a failure on one item is swallowed so the
        /// loop moves on to the next. The bitmap is assigned through the dispatcher so the
        /// assignment always runs on the UI thread.
        /// </summary>
        private async System.Threading.Tasks.Task LoadIconsAsync(List<GamePresetItem> items)
        {
            foreach (var item in items)
            {
                try
                {
                    if (!string.IsNullOrEmpty(item.IconUrl))
                    {
                        var bitmap = await Services.GameIconCache.GetIconAsync(item.IconUrl);
                        if (bitmap != null)
                        {
                            Dispatcher.Invoke(() => item.Icon = bitmap);
                        }
                    }
                }
                catch { }
            }
        }

        private void UpdateGamePresetGrid(string keyword)
        {
            // Case-insensitive substring match, e.g. the keyword "cra" keeps a preset named
            // "Minecraft". An empty keyword shows the full list object itself.
            var filtered = string.IsNullOrEmpty(keyword)
                ? _allPresets
                : _allPresets.Where(p => p.GameName.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            GamePresetList.ItemsSource = filtered;
            UpdateSelectedCount();
        }

        private void GameCard_Click(object sender, RoutedEventArgs e)
        {
            // IsSelected 已自动更新（ToggleButton），这里只需刷新计数
            UpdateSelectedCount();
        }

        private void UpdateSelectedCount()
        {
            // Counted over all presets, so an item hidden by the current search still adds to the
            // total and can enable confirm.
            var count = _allPresets.Count(i => i.IsSelected);
            SelectedCountText.Text = count > 0 ? $"已选 {count} 个游戏" : "未选择游戏";
            ConfirmBtn.IsEnabled = count > 0;
            // 同步占位符可见性
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(GameSearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void GameSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateGamePresetGrid(GameSearchBox.Text);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            // 直接从 _allPresets 读取已选中的项
            SelectedPresets = _allPresets.Where(i => i.IsSelected).ToList();
            DialogResult = true;
            Close();
        }
    }
}
