/*
 * Shows one mount adapter as a selectable option, paired with an availability result that is read
 * once when the option is created.
 */
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Shared.UI;
using S3BucketClient.Modules.Mounting.Resources;

namespace S3BucketClient.Modules.Mounting.UI.ViewModels;

public sealed class AdapterOptionViewModel : ViewModelBase
{
    public AdapterOptionViewModel(IMountAdapter adapter, MountAdapterAvailability availability)
    {
        Adapter = adapter;
        IsAvailable = availability.IsAvailable;
        // An unavailable adapter shows its reason when one is given, and the generic unavailable
        // text when the reason is null.
        StatusDisplay = availability.IsAvailable
            ? Strings.Available
            : availability.Reason ?? Strings.Unavailable;
    }

    public IMountAdapter Adapter { get; }

    public string Name => Adapter.Name;

    public string Description => Adapter.Description;

    public bool IsAvailable { get; }

    public string StatusDisplay { get; }

    public override string ToString() => $"{Adapter.Name} — {Adapter.Description}";
}
