using System.Text.Json;

namespace CalbeNix.Node;

/// <summary>Plain documents of the root whose shapes belong to the execution and isolation parts.</summary>
public sealed partial class PrivateNodeRoot
{
    /// <summary>The first journey configuration; setup is one-shot.</summary>
    public void StoreJourneyConfiguration(byte[] bytes) => WriteNew(PathOf(LocalJourneySetup.FileName), bytes);

    /// <summary>Replaces an existing journey configuration after a renewal.</summary>
    public void StoreRenewedJourneyConfiguration(byte[] bytes)
    {
        var path = PathOf(LocalJourneySetup.FileName);
        if (!File.Exists(path)) throw new NodeFault(409, "journey_not_configured", "没有原本机配置，不能续期。");
        WriteReplace(path, bytes);
    }

    public void StoreExecutionSettings(NodeExecutionSettings settings) =>
        WriteReplace(PathOf(NodeExecutionProfile.SettingsFile), JsonSerializer.SerializeToUtf8Bytes(settings, NodeJson.Options));

    public ProviderIsolationState? ReadIsolationState()
    {
        var path = PathOf("isolation-state.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<ProviderIsolationState>(ReadLimited(path, 1024 * 1024), NodeJson.Options) : null;
    }

    public void WriteIsolationState(ProviderIsolationState state) =>
        WriteReplace(PathOf("isolation-state.json"), JsonSerializer.SerializeToUtf8Bytes(state, NodeJson.Options));
}
