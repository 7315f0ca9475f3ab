/*
 * Two axes, Horizontal and Vertical; Horizontal is zero and so the default.
 */
using System.Windows;
using Nodify;
using SDM.Flow.Shared.Model;
using Plugin.Flow.Editor.Wpf.ViewModels;
using Point = System.Windows.Point;

namespace Plugin.Flow.Editor.Wpf.Algorithms;

public enum GuideAxis { Horizontal, Vertical }
