namespace AzureDevOpsCockpit.Api.Models;

public sealed class AdoIdentity
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>The e-mail the account signs in with.</summary>
    public string UniqueName { get; set; } = "";
}
