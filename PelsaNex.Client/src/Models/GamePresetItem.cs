/*
 * One selectable card of GameSelectWindow: a global game preset, its icon once loaded, and whether
 * the user has ticked it.
 */
using PelsaNex.Client.Services;
using PelsaNex.Client.ViewModels;
using System.Windows.Media;

namespace PelsaNex.Client.Models
{
    public class GamePresetItem : NotifyItem
    {
        private ImageSource? _icon;
        private bool _isSelected;

        public GlobalGamePresetDto Preset { get; set; } = new();
        public string GameName => Preset.GameName;
        public string? IconUrl => Preset.IconUrl;
        public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }
}
