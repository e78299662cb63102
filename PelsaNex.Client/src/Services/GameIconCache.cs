/*
 * Gives other views the game-icon loader of CoreSchedulingPage under a service name.
 */
using System.Windows.Media.Imaging;
using PelsaNex.Client.Views;

namespace PelsaNex.Client.Services;

/// <summary>游戏图标：与核心调度页共用同一份内存与磁盘缓存。</summary>
public static class GameIconCache
{
    public static Task<BitmapSource> GetIconAsync(string url) => CoreSchedulingPage.LoadGameIconAsync(url);
}
