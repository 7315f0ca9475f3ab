/*
 * Five modes for where a parameter item gets its value; Unset is zero, so it is the default.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using SDM.Flow.Shared.Model;
using Plugin.Flow.Editor.Wpf.Views;

namespace Plugin.Flow.Editor.Wpf.ViewModels.ParamItems;

public enum UnionMode
{
    Unset,
    Literal,
    Variable,
    NodeOut,
    Expression
}
