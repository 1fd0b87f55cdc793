using System.Windows;
using Lorsabex.Core.Usage;
using ViewModels = Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Choices for a streak share image: which template to render and which size format to use, from
/// square up to two wallpaper sizes.
/// </summary>
internal enum StreakShareTemplate { MyStreak, TimeReclaimed, MonthlyRecap, Wallpaper }
internal enum StreakShareFormat { Square, Portrait, Story, Landscape, WallpaperHd, WallpaperQhd }
