// Part of the example host stand-in: registers the host's in-memory services and demo data for the plug-in.
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Models;
using SDM.Core.Resources;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Debugging;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace ExampleHost;

public static class HostServices
{
    /// <summary>Path the demo project is registered under (app.json's Flow:LastProjectPath).</summary>
    public const string DemoProjectPath = "Demo.flowproj";

    /// <summary>Registers the host services as singletons. The plug-in registers its options providers itself.</summary>
    public static IServiceCollection AddExampleHost(this IServiceCollection services, string baseDirectory)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(baseDirectory);

        services.AddSingleton<IFlowWorkspace>(_ =>
        {
            var workspace = new InMemoryFlowWorkspace();
            workspace.Add(DemoProjectPath, DemoProject.Create(), makeCurrent: true);
            return workspace;
        });
        services.AddSingleton<IFlowNodeRegistry>(new InMemoryFlowNodeRegistry(DemoProject.NodeDescriptors));
        services.AddSingleton<ILogService, TraceLogService>();
        services.AddSingleton<IFlowStoragePathService, FlowStoragePathService>();
        services.AddKeyedSingleton<ICfgFile>(CfgFileKeys.App, new JsonCfgFile(Path.Combine(baseDirectory, "app.json")));
        services.AddKeyedSingleton<ICfgFile>(CfgFileKeys.Machine, new JsonCfgFile(Path.Combine(baseDirectory, "machine.json")));
        services.AddSingleton<IEventAggregator, EventAggregator>();

        services.AddSingleton<IVariableService>(new InMemoryVariableService(GlobalVariables));
        services.AddSingleton<IVariableTypeRegistry, VariableTypeRegistry>();
        services.AddSingleton<IVariableSelectionService, VariableSelectionService>();
        services.AddSingleton<IVariableDetailEditorService, VariableDetailEditorService>();

        services.AddSingleton<IDialogService, MessageBoxDialogService>();
        services.AddSingleton<IInputDialogService, InputDialogService>();

        services.AddSingleton<IFlowDebugger, InMemoryFlowDebugger>();
        services.AddSingleton<IPlcNodeService>(new InMemoryChannelService(
        [
            new CommChannelInfo { ChannelKey = "PLC1", Name = "Main PLC" },
            new CommChannelInfo { ChannelKey = "PLC2", Name = "Vacuum PLC" },
        ]));
        services.AddSingleton<ICommNodeService>(new InMemoryChannelService(
        [
            new CommChannelInfo { ChannelKey = "COM1", Name = "Barcode reader" },
            new CommChannelInfo { ChannelKey = "PLC1", Name = "PLC1 serial gateway" },
        ]));

        services.AddSingleton<IPointCatalog>(new InMemoryPointCatalog(
        [
            new PointInfo { Key = "LoadPort.Pick", Name = "Pick position", Group = "LoadPort" },
            new PointInfo { Key = "LoadPort.Place", Name = "Place position", Group = "LoadPort" },
            new PointInfo { Key = "Chamber.Center", Name = "Chamber center", Group = "Chamber" },
            new PointInfo { Key = "Park", Name = "Park position" },
        ]));
        services.AddSingleton<IResources>(new InMemoryResources(new Dictionary<string, IReadOnlyList<ResourceSelectionItem>>
        {
            ["Camera"] =
            [
                new ResourceSelectionItem { Path = "Camera/Top", DisplayName = "Top camera", SourceId = "Camera", SourceDisplayName = "Cameras", TypeId = "Camera", TypeDisplayName = "Camera" },
                new ResourceSelectionItem { Path = "Camera/Side", DisplayName = "Side camera", SourceId = "Camera", SourceDisplayName = "Cameras", TypeId = "Camera", TypeDisplayName = "Camera" },
            ],
        }));
        services.AddSingleton<IConditionGroupCatalog>(new InMemoryConditionGroupCatalog(
        [
            new SafetyRuleOption { RuleId = "DoorsClosed", Name = "Doors closed", Message = "All doors must be closed." },
            new SafetyRuleOption { RuleId = "VacuumOk", Name = "Vacuum ok", Message = "Chamber vacuum must be within range." },
            new SafetyRuleOption { RuleId = "LightCurtain", Name = "Light curtain", Message = "Light curtain must be clear.", Enabled = false },
        ]));
        services.AddSingleton<IDevicePartTree, InMemoryDevicePartTree>();

        services.AddSingleton<IStateFlowBindingService, InMemoryStateFlowBindingService>();
        services.AddSingleton<IStateFlowRuntimeMonitor, InMemoryStateFlowRuntimeMonitor>();
        services.AddSingleton<IParamOptionsProviderRegistry, ParamOptionsProviderRegistry>();
        return services;
    }

    /// <summary>The demo's global variables: editable ones (Recipe and ungrouped) and read-only system ones.</summary>
    public static IReadOnlyList<VariableDef> GlobalVariables { get; } =
    [
        new VariableDef { Path = "Recipe/Speed", DisplayName = "Speed", Type = VarType.Int, Category = "Recipe", DefaultValue = 100, Description = "Transfer speed in percent" },
        new VariableDef { Path = "Recipe/Temperature", DisplayName = "Temperature", Type = VarType.Double, Category = "Recipe", DefaultValue = 25.0 },
        new VariableDef { Path = "Recipe/Name", DisplayName = "Recipe name", Type = VarType.String, Category = "Recipe", DefaultValue = "Standard" },
        new VariableDef { Path = "DryRun", DisplayName = "Dry run", Type = VarType.Bool, DefaultValue = false },
        new VariableDef { Path = "System/MachineName", DisplayName = "Machine name", Type = VarType.String, Category = "System", IsReadOnly = true, DefaultValue = "SDM-01" },
        new VariableDef { Path = "System/IsHomed", DisplayName = "Homed", Type = VarType.Bool, Category = "System", IsReadOnly = true, DefaultValue = false },
        new VariableDef { Path = "System/CycleCount", DisplayName = "Cycle count", Type = VarType.Int, Category = "System", IsReadOnly = true, DefaultValue = 0 },
        new VariableDef { Path = "System/ChamberPressure", DisplayName = "Chamber pressure", Type = VarType.Double, Category = "System", IsReadOnly = true, DefaultValue = 101.3 },
    ];
}
