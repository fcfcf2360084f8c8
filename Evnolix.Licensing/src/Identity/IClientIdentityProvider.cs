namespace Evnolix.Licensing.Identity;

/// <summary>Identifies this device and app to the license server and in token checks.</summary>
public interface IClientIdentityProvider
{
    string MachineId { get; }

    string MachineName { get; }

    string AppVersion { get; }

    string Platform { get; }
}
