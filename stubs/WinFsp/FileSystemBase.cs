// Stand-in for WinFsp's .NET binding (Windows-only, not served here): the callbacks a file system
// overrides. Each answers STATUS_INVALID_DEVICE_REQUEST unless overridden, as an unsupported request.
using System.Security.AccessControl;
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp;

public abstract class FileSystemBase
{
    protected const int StatusInvalidDeviceRequest = unchecked((int)0xC0000010);

    public virtual int Init(object host) => 0;

    public virtual void Unmounted(object host)
    {
    }

    public virtual int ExceptionHandler(Exception ex) => unchecked((int)0xC0000185);

    public virtual int GetVolumeInfo(out VolumeInfo volumeInfo)
    {
        volumeInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor)
    {
        fileAttributes = 0;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Create(string fileName, uint createOptions, uint grantedAccess, uint fileAttributes, byte[]? securityDescriptor,
        ulong allocationSize, out object fileNode, out object fileDesc, out FileInfo fileInfo, out string normalizedName)
    {
        fileNode = null!;
        fileDesc = null!;
        fileInfo = default;
        normalizedName = null!;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Open(string fileName, uint createOptions, uint grantedAccess, out object fileNode, out object fileDesc,
        out FileInfo fileInfo, out string normalizedName)
    {
        fileNode = null!;
        fileDesc = null!;
        fileInfo = default;
        normalizedName = null!;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Overwrite(object fileNode, object fileDesc, uint fileAttributes, bool replaceFileAttributes, ulong allocationSize,
        out FileInfo fileInfo)
    {
        fileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual void Cleanup(object fileNode, object fileDesc, string fileName, uint flags)
    {
    }

    public virtual void Close(object fileNode, object fileDesc)
    {
    }

    public virtual int Read(object fileNode, object fileDesc, nint buffer, ulong offset, uint length, out uint bytesTransferred)
    {
        bytesTransferred = 0;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Write(object fileNode, object fileDesc, nint buffer, ulong offset, uint length, bool writeToEndOfFile,
        bool constrainedIo, out uint bytesTransferred, out FileInfo fileInfo)
    {
        bytesTransferred = 0;
        fileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int Flush(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo)
    {
        fileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int SetBasicInfo(object fileNode, object fileDesc, uint fileAttributes, ulong creationTime, ulong lastAccessTime,
        ulong lastWriteTime, ulong changeTime, out FileInfo fileInfo)
    {
        fileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int SetFileSize(object fileNode, object fileDesc, ulong newSize, bool setAllocationSize, out FileInfo fileInfo)
    {
        fileInfo = default;
        return StatusInvalidDeviceRequest;
    }

    public virtual int CanDelete(object fileNode, object fileDesc, string fileName) => StatusInvalidDeviceRequest;

    public virtual int Rename(object fileNode, object fileDesc, string fileName, string newFileName, bool replaceIfExists)
        => StatusInvalidDeviceRequest;

    public virtual int GetSecurity(object fileNode, object fileDesc, ref byte[] securityDescriptor) => StatusInvalidDeviceRequest;

    public virtual int SetSecurity(object fileNode, object fileDesc, AccessControlSections sections, byte[] securityDescriptor)
        => StatusInvalidDeviceRequest;

    public virtual bool ReadDirectoryEntry(object fileNode, object fileDesc, string? pattern, string? marker, ref object context,
        out string fileName, out FileInfo fileInfo)
    {
        fileName = null!;
        fileInfo = default;
        return false;
    }
}
