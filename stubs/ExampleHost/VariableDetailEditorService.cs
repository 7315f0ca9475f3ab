// Part of the example host stand-in: the host's editor for one global variable, reduced to a message that shows the
// variable's definition and current value from the host's variable service.
using System.Globalization;
using Prism.Dialogs;
using SDM.Variable.Abstractions;

namespace ExampleHost;

public sealed class VariableDetailEditorService(IVariableService variables, IDialogService dialogs) : IVariableDetailEditorService
{
    /// <summary>Shows the variable at <paramref name="variablePath"/>; false when the host has no such variable.</summary>
    public bool Open(string variablePath)
    {
        if (variables.GetDef(variablePath) is not { } def)
            return false;

        var message = string.Join(Environment.NewLine,
            $"Name: {def.DisplayName}",
            $"Type: {def.Type}",
            $"Group: {def.Category}",
            $"Read-only: {def.IsReadOnly}",
            $"Default value: {Convert.ToString(def.DefaultValue, CultureInfo.InvariantCulture)}",
            $"Current value: {Convert.ToString(variables.Get(def.Path)?.Value, CultureInfo.InvariantCulture)}",
            $"Description: {def.Description}");
        dialogs.ShowDialog("Variable", new DialogParameters { ["title"] = def.Path, ["message"] = message }, _ => { });
        return true;
    }
}
