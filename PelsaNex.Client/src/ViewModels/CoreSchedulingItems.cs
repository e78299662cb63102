/*
 * The rows that the core scheduling page lists: scheduled games, the shared game and process
 * pickers, and core presets. Values that change while a row is shown (icon, selection, running
 * state) tell the view through PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PelsaNex.Client.ViewModels
{
    /// <summary>
    /// Base for rows whose values change while shown: subclasses route notifying setters through
    /// Set, and plain auto-properties raise nothing.
    /// </summary>
    public abstract class NotifyItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills name with the calling property, so Icon's setter raises a change
        /// for "Icon" without passing the name.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equal values return before assignment, so setting IsSelected to true twice raises
            // one event, not two.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>核心预设：名称、掩码与核心描述（“我的预设”以 JSON 保存这三项）。</summary>
    public class PresetItem
    {
        /// <summary>
        /// Plain auto-properties, so a change made after the preset is shown is not announced to
        /// the view.
        /// </summary>
        public string Name { get; set; } = "";
        public ulong Mask { get; set; }
        public string CoreText { get; set; } = "";
    }

    /// <summary>自动模式下已加入调度的游戏。</summary>
    public class SchedGameItem : NotifyItem
    {
        private ImageSource? _icon;
        private bool _isRunning;
        private ulong _mask;

        public string GameName { get; set; } = "";
        public string ExeName { get; set; } = "";
        public string? IconUrl { get; set; }
        public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }
        public bool IsRunning { get => _isRunning; set => Set(ref _isRunning, value); }
        public ulong Mask { get => _mask; set => Set(ref _mask, value); }
        /// <summary>
        /// Pids does not notify: neither adding to the list nor replacing it raises
        /// PropertyChanged.
        /// </summary>
        public List<int> Pids { get; set; } = new();
    }

    /// <summary>共享面板中的游戏（来自全局游戏预设）。</summary>
    public class ManualGameItem : NotifyItem
    {
        private ImageSource? _icon;
        private bool _isSelected;

        public string GameName { get; set; } = "";
        public string ExeName { get; set; } = "";
        public string? IconUrl { get; set; }
        /// <summary>
        /// Recomputed on each read from the first character upper-cased, so "game" gives "G" and an
        /// empty name gives "?"; a later GameName change raises nothing.
        /// </summary>
        public string FirstChar => GameName.Length > 0 ? GameName[..1].ToUpper() : "?";
        public ImageSource? Icon { get => _icon; set => Set(ref _icon, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }

    /// <summary>共享面板中的进程（同名进程合并为一行）。</summary>
    public class ManualProcItem : NotifyItem
    {
        private bool _isSelected;

        public string Name { get; set; } = "";
        public int Pid { get; set; }
        /// <summary>
        /// PidText and CpuText are stored apart from Pid and CpuPercent, so setting a number does
        /// not update its text.
        /// </summary>
        public string PidText { get; set; } = "";
        public double CpuPercent { get; set; }
        public string CpuText { get; set; } = "";
        public int ProcessCount { get; set; }
        public string FirstChar { get; set; } = "";
        public ImageSource? Icon { get; set; }
        /// <summary>
        /// IsSelected is the only notifying property of this row.
        /// </summary>
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    }
}
