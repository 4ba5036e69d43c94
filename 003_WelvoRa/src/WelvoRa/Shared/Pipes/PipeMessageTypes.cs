namespace WelvoRa.Shared.Pipes;

/// <summary>
/// Values of the JSON "type" field that names a pipe message.
/// </summary>
public static class PipeMessageTypes
{
    public const string InstallRequest = "InstallRequest";
    public const string WingetUpgradeRequest = "WingetUpgradeRequest";
    public const string DetectionRequest = "DetectionRequest";
    public const string ConfirmResponse = "ConfirmResponse";
    public const string InstallStatus = "InstallStatus";
    public const string ConfirmRequest = "ConfirmRequest";
    public const string DetectionResults = "DetectionResults";
}
