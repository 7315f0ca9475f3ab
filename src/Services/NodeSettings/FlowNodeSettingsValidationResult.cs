/*
 * Carries the error messages from validating node settings. A result is valid when it has no
 * errors; Success is one shared empty result, and Failure wraps exactly one message.
 */
namespace Plugin.Flow.Editor.Wpf.Services.NodeSettings;

/// <summary>节点设置的校验结果。</summary>
public sealed class FlowNodeSettingsValidationResult
{
    private FlowNodeSettingsValidationResult(IReadOnlyList<string> errors) => Errors = errors;

    public static FlowNodeSettingsValidationResult Success { get; } = new(Array.Empty<string>());

    public IReadOnlyList<string> Errors { get; }

    public bool IsValid => Errors.Count == 0;

    public static FlowNodeSettingsValidationResult Failure(string message) => new([message]);
}
