using System.IO;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Diagnostics;
using AzureDevOpsCockpit.Storage;
using Newtonsoft.Json;

namespace AzureDevOpsCockpit.Configuration;

/// <summary>
/// User configuration, persisted as JSON to the config file.
/// </summary>
public sealed class AppConfig
{
    // ---------------------------------------------------------------- authentication

    public bool Enabled { get; set; } = true;

    // Defaults used when the configuration leaves these values blank.
    public const string DefaultClientId = "<client-id>";
    public const string DefaultTenantId = "<tenant-id>";
    public const string DefaultOrgUrl = "https://dev.azure.com/Peltevex";

    // Client id of an earlier registration. Treated as stale and migrated to the default above on load.
    private const string LegacyClientId = "<legacy-client-id>";

    public string ClientId { get; set; } = DefaultClientId;

    /// <summary>AAD GUID or domain; required for any sign-in.</summary>
    public string TenantId { get; set; } = DefaultTenantId;

    // ---------------------------------------------------------------- scope

    public string OrgUrl { get; set; } = DefaultOrgUrl;

    /// <summary>Project name, or empty to consider every project in the org.</summary>
    public string Project { get; set; } = "";

    /// <summary>
    /// Not serialised: derived from ClientId and TenantId on every read.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => ClientId.Trim().Length > 0 && TenantId.Trim().Length > 0;

    // ---------------------------------------------------------------- behaviour

    /// <summary>Work item types that count as stories.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<string> Types { get; set; } = new() { "User Story", "Bug" };

    public const string DefaultPointsField = "Microsoft.VSTS.Scheduling.StoryPoints";

    /// <summary>Effort/points field per work item type. Types absent from the map (or blank) use the default.</summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, string> PointsFieldByType { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        // Bugs are estimated on the same field as user stories.
        ["User Story"] = DefaultPointsField,
        ["Bug"] = DefaultPointsField,
    };

    public string PointsFieldFor(string type)
    {
        return PointsFieldByType.TryGetValue(type, out var f) && !string.IsNullOrWhiteSpace(f)
            ? f
            : DefaultPointsField;
    }

    /// <summary>
    /// State → bucket. States missing from the map fall back to <see cref="DefaultBucket"/>.
    /// Held case-insensitively.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, Bucket> StateBucketMap { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Closed"] = Bucket.Achieved,
        ["Done"] = Bucket.Achieved,
        ["Resolved"] = Bucket.Achieved,
        ["Completed"] = Bucket.Achieved,
        ["Removed"] = Bucket.NotCounted,
        // Anything in flight counts against the percentage until it actually closes.
        ["New"] = Bucket.NotAchieved,
        ["Active"] = Bucket.NotAchieved,
        ["Backlog"] = Bucket.NotAchieved,
        ["Scheduled"] = Bucket.NotAchieved,
        ["Waiting for Feedback"] = Bucket.NotAchieved,
        ["In Deployment"] = Bucket.NotAchieved,
    };

    /// <summary>Fallback for unrecognised values. Deliberately NotAchieved, not NotCounted:
    /// dropping an unknown state out of the denominator would silently flatter the percentage.</summary>
    public Bucket DefaultBucket { get; set; } = Bucket.NotAchieved;

    public Bucket BucketFor(string? state)
    {
        if (string.IsNullOrWhiteSpace(state))
            return DefaultBucket;
        // A state that is whitespace-padded or spelt differently is not matched and falls back to
        // DefaultBucket.
        return StateBucketMap.TryGetValue(state, out var bucket) ? bucket : DefaultBucket;
    }

    // ---------------------------------------------------------------- appearance & feeds

    public string ThemeName { get; set; } = ThemeDark;
    public const string ThemeLight = "github-light";
    public const string ThemeDark = "github-dark";

    public double ZoomLevel { get; set; } = 1.0;
    public int StoryPollSeconds { get; set; } = 20;

    public bool NotifyEnabled { get; set; } = true;
    public int NotifyPollSeconds { get; set; } = 120;

    public const string DefaultUpdateFeedUrl = "https://updates.example/releases";

    public string UpdateFeedUrl { get; set; } = DefaultUpdateFeedUrl;
    public bool AutoCheckUpdates { get; set; } = true;

    // ---------------------------------------------------------------- persistence

    public static AppConfig Load()
    {
        AppConfig cfg;
        try
        {
            // A null result from an empty or "null" file becomes defaults, the same as a missing
            // file.
            cfg = File.Exists(AppPaths.ConfigFile)
                ? JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(AppPaths.ConfigFile)) ?? new AppConfig()
                : new AppConfig();
            // Json.NET builds a replaced dictionary with the default, case-sensitive comparer.
            cfg.PointsFieldByType = new(cfg.PointsFieldByType, StringComparer.OrdinalIgnoreCase);
            cfg.StateBucketMap = new(cfg.StateBucketMap, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // The unreadable file is kept aside, since the next Save writes these defaults over it.
            AppLog.Error($"{AppPaths.ConfigFile} could not be read; using defaults", ex);
            try { File.Copy(AppPaths.ConfigFile, AppPaths.ConfigFile + ".bad", overwrite: true); } catch (Exception copy) when (copy is IOException or UnauthorizedAccessException) { }
            cfg = new AppConfig();
        }

        // Runs before the blank check so a migrated id and a missing one both end at
        // DefaultClientId.
        if (string.Equals(cfg.ClientId.Trim(), LegacyClientId, StringComparison.OrdinalIgnoreCase))
            cfg.ClientId = DefaultClientId;

        if (string.IsNullOrWhiteSpace(cfg.ClientId))
            cfg.ClientId = DefaultClientId;
        if (string.IsNullOrWhiteSpace(cfg.TenantId))
            cfg.TenantId = DefaultTenantId;
        if (string.IsNullOrWhiteSpace(cfg.OrgUrl))
            cfg.OrgUrl = DefaultOrgUrl;
        if (string.IsNullOrWhiteSpace(cfg.ThemeName))
            cfg.ThemeName = ThemeDark;
        // Out-of-range values reset to the default rather than clamping: a zoom of 5.0 becomes
        // 1.0, not 3.0.
        if (cfg.ZoomLevel is < 0.5 or > 3.0)
            cfg.ZoomLevel = 1.0;
        if (cfg.StoryPollSeconds is < 5 or > 600)
            cfg.StoryPollSeconds = 20;
        // The notification poll floor of 30 seconds is higher than the story poll floor of 5,
        // since each notification poll queries every project.
        if (cfg.NotifyPollSeconds is < 30 or > 3600)
            cfg.NotifyPollSeconds = 120;

        // Null is tolerated here because JSON can set the property to null despite its
        // initialiser.
        cfg.UpdateFeedUrl = (cfg.UpdateFeedUrl ?? "").Trim();
        if (cfg.UpdateFeedUrl.Length == 0)
            cfg.UpdateFeedUrl = DefaultUpdateFeedUrl;
        return cfg;
    }

    public void Save()
    {
        // Creates the folder first because WriteAllText will not create missing directories.
        Directory.CreateDirectory(AppPaths.DefaultDirectory);
        File.WriteAllText(AppPaths.ConfigFile, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

}
