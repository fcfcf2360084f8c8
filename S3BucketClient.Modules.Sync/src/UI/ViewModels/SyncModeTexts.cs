using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>The display texts of modes, policies, reasons and resolutions, in one place.</summary>
public static class SyncModeTexts
{
    public static string Title(SyncMode mode) => mode switch
    {
        SyncMode.CopyLocalToRemote => Strings.ModeCopyLocalToRemote,
        SyncMode.MirrorLocalToRemote => Strings.ModeMirrorLocalToRemote,
        SyncMode.CopyRemoteToLocal => Strings.ModeCopyRemoteToLocal,
        SyncMode.MirrorRemoteToLocal => Strings.ModeMirrorRemoteToLocal,
        _ => Strings.ModeTwoWay
    };

    public static string Description(SyncMode mode) => mode switch
    {
        SyncMode.CopyLocalToRemote => Strings.ModeCopyLocalToRemoteHelp,
        SyncMode.MirrorLocalToRemote => Strings.ModeMirrorLocalToRemoteHelp,
        SyncMode.CopyRemoteToLocal => Strings.ModeCopyRemoteToLocalHelp,
        SyncMode.MirrorRemoteToLocal => Strings.ModeMirrorRemoteToLocalHelp,
        _ => Strings.ModeTwoWayHelp
    };

    public static string Arrow(SyncMode mode) => mode switch
    {
        SyncMode.CopyLocalToRemote or SyncMode.MirrorLocalToRemote => Strings.ArrowLocalToRemote,
        SyncMode.CopyRemoteToLocal or SyncMode.MirrorRemoteToLocal => Strings.ArrowRemoteToLocal,
        _ => Strings.ArrowBoth
    };

    public static string Conflict(ConflictPolicy policy) => policy switch
    {
        ConflictPolicy.KeepBoth => Strings.PolicyKeepBoth,
        ConflictPolicy.NewerWins => Strings.PolicyNewerWins,
        ConflictPolicy.LocalWins => Strings.PolicyLocalWins,
        ConflictPolicy.RemoteWins => Strings.PolicyRemoteWins,
        _ => Strings.PolicyAsk
    };

    public static string Reason(SyncReason reason) => reason switch
    {
        SyncReason.NewLocal => Strings.ReasonNewLocal,
        SyncReason.NewRemote => Strings.ReasonNewRemote,
        SyncReason.ChangedLocal => Strings.ReasonChangedLocal,
        SyncReason.ChangedRemote => Strings.ReasonChangedRemote,
        SyncReason.MissingOnDestination => Strings.ReasonMissingOnDestination,
        SyncReason.DifferentOnDestination => Strings.ReasonDifferentOnDestination,
        SyncReason.NotOnSource => Strings.ReasonNotOnSource,
        SyncReason.DeletedLocally => Strings.ReasonDeletedLocally,
        SyncReason.DeletedRemotely => Strings.ReasonDeletedRemotely,
        SyncReason.RestoredAfterDeletion => Strings.ReasonRestoredAfterDeletion,
        SyncReason.BothChanged => Strings.ReasonBothChanged,
        SyncReason.DifferentOnFirstRun => Strings.ReasonDifferentOnFirstRun,
        _ => Strings.ReasonTypeMismatch
    };

    public static string Resolution(ConflictResolution resolution) => resolution switch
    {
        ConflictResolution.KeepBoth => Strings.ResolutionKeepBoth,
        ConflictResolution.LocalWins => Strings.ResolutionLocalWins,
        ConflictResolution.RemoteWins => Strings.ResolutionRemoteWins,
        _ => Strings.ResolutionAsk
    };
}
