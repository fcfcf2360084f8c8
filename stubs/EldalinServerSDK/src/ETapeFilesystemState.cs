// Stand-in for the host server SDK's tape filesystem state enum (the host SDK is not available);
// only the members ZalreLor's RemoteControl uses. The value stays Unknown until the library reset succeeded.
namespace XoperoServerSDK.DataObjects.Tape;

public enum ETapeFilesystemState
{
    Unknown = 0,
    Unloaded,
    Loading,
    Loaded,
    Unloading,
    Faulted
}
