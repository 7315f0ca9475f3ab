/*
 * Three detail levels; Full is zero, so it is the default.
 */
using System.Windows;
using Nodify;
using Plugin.Flow.Editor.Wpf.Plugin;
using Plugin.Flow.Editor.Wpf.ViewModels;

namespace Plugin.Flow.Editor.Wpf.Views;

public enum LodLevel { Full, Compact, Minimal }
