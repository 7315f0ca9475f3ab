using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using BRAVANIA.Flow.Shared;
using BRAVANIA.Flow.Shared.Model;
using BRAVANIA.Variable.Contracts;
using BRAVANIA.Variable.Contracts.Providers;
using BRAVANIA.Variable.Shared;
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
