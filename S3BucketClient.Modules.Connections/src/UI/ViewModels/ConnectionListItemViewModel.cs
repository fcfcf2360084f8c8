using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Application;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using Splat;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

/// <summary>
/// Provides an item in the connections list.
/// </summary>
/// <param name="Id">The connection identifier.</param>
/// <param name="Name">The human-readable connection name.</param>
/// <param name="BucketDisplay">The configured bucket or root display text.</param>
/// <param name="EndpointDisplay">The endpoint display text.</param>
/// <param name="ProviderDisplay">The provider display text.</param>
/// <param name="CredentialsDisplay">The credential mode display text.</param>
/// <param name="OnEdit">The edit command delegate.</param>
/// <param name="OnDelete">The delete command delegate.</param>
public sealed class ConnectionListItemViewModel : ViewModelBase
{
    /// <summary>
    /// Provides the stored connection identifier.
    /// </summary>
    public BucketConnectionId Id { get; }


    /// <summary>
    /// Provides the configured connection name.
    /// </summary>
    public string Name { get; }


    /// <summary>
    /// Provides the configured bucket or root display text.
    /// </summary>
    public string BucketDisplay { get; }


    /// <summary>
    /// Provides the endpoint display text.
    /// </summary>
    public string EndpointDisplay { get; }


    /// <summary>
    /// Provides the provider display text.
    /// </summary>
    public string ProviderDisplay { get; }


    /// <summary>
    /// Provides the credential mode display text.
    /// </summary>
    public string CredentialsDisplay { get; }

    /// <summary>True when the profile's sensitive settings are sealed.</summary>
    public bool IsEncrypted { get; }


    /// <summary>
    /// Provides the command that opens the edit workspace.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> EditCommand { get; }


    /// <summary>
    /// Provides the command that confirms and deletes the connection.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> DeleteCommand { get; }


    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionListItemViewModel"/> class.
    /// </summary>
    /// <param name="id">The stored connection identifier.</param>
    /// <param name="name">The connection name.</param>
    /// <param name="bucketDisplay">The bucket or root display text.</param>
    /// <param name="endpointDisplay">The endpoint display text.</param>
    /// <param name="providerDisplay">The provider display text.</param>
    /// <param name="credentialsDisplay">The credential mode display text.</param>
    /// <param name="onEdit">The edit delegate to expose through the command.</param>
    /// <param name="onDelete">The delete delegate to expose through the command.</param>
    public ConnectionListItemViewModel(
        BucketConnectionId id,
        string name,
        string bucketDisplay,
        string endpointDisplay,
        string providerDisplay,
        string credentialsDisplay,
        Func<BucketConnectionId, Task> onEdit,
        Func<BucketConnectionId, string, Task> onDelete,
        bool isEncrypted = false)
    {
        // Defaults to false, so callers that omit it show the row as not encrypted.
        IsEncrypted = isEncrypted;
        Id = id;
        Name = name;
        BucketDisplay = bucketDisplay;
        EndpointDisplay = endpointDisplay;
        ProviderDisplay = providerDisplay;
        CredentialsDisplay = credentialsDisplay;
        // Id and Name are read when the command runs, not when it is created. These commands have
        // no extra can-execute condition, and ReactiveCommand itself blocks a second run while one
        // is in progress. Exceptions from the delegates surface through each command's
        // ThrownExceptions rather than here.
        EditCommand = ReactiveCommand.CreateFromTask(() => onEdit(Id));
        // The row's name is passed along with its id, so the delete delegate gets both.
        DeleteCommand = ReactiveCommand.CreateFromTask(() => onDelete(Id, Name));
    }
}
