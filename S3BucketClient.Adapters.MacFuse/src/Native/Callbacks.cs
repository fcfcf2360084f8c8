using System.Runtime.InteropServices;

namespace S3BucketClient.Adapters.MacFuse.Native;

// Callback shapes of the FUSE 2.x struct fuse_operations (macFUSE, FUSE-T). Every pointer argument
// (paths, struct stat, struct statvfs, struct fuse_file_info, timespec[2]) is passed as nint; mode_t
// is 16-bit on macOS and off_t 64-bit.

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate nint InitCallback(nint connection);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathStatCallback(nint path, nint stat);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathStatFileInfoCallback(nint path, nint stat, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathIntCallback(nint path, int value);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathFileInfoCallback(nint path, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int ReadDirCallback(nint path, nint buffer, nint filler, long offset, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathModeFileInfoCallback(nint path, ushort mode, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int ReadWriteCallback(nint path, nint buffer, nuint size, long offset, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathSizeCallback(nint path, long size);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathSizeFileInfoCallback(nint path, long size, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathIntFileInfoCallback(nint path, int value, nint fileInfo);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathModeCallback(nint path, ushort mode);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathCallback(nint path);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathPathCallback(nint path, nint newPath);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathOwnerCallback(nint path, uint uid, uint gid);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PathPointerCallback(nint path, nint pointer);
