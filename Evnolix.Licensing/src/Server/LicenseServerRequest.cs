namespace Evnolix.Licensing.Server;

public sealed record LicenseServerRequest(
    string LicenseKey,
    string MachineId,
    string MachineName,
    string AppVersion,
    string Platform,
    string? ProductId);
