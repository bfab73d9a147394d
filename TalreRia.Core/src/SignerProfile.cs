using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalreRia.Core.Detection;

namespace TalreRia.Core;

public sealed class TeamMember
{
    public string Name { get; set; } = "";
    public List<string> Aliases { get; set; } = new();
}

public sealed class SignerProfile
{
    public string Company { get; set; } = "";
    public List<string> CompanyNames { get; set; } = new();
    public List<string> CompanyKeywords { get; set; } = new();
    public List<string> TaxIds { get; set; } = new();
    public List<string> Ibans { get; set; } = new();
    public List<string> EmailDomains { get; set; } = new();
    public List<string> Addresses { get; set; } = new();

    /// <summary>The attorney whose name, position and signature the application signs with.</summary>
    public TeamMember Signatory { get; set; } = new();

    public List<string> SignatoryTitles { get; set; } = new();

    public List<TeamMember> Teammates { get; set; } = new();

    public string? SignatureImagePath { get; set; }
    /// <summary>
    /// Height in millimetres; SignatureHeightPt converts it for placement.
    /// </summary>
    public double SignatureHeightMm { get; set; } = 16;

    public string? DefaultDateFormat { get; set; }

    /// <summary>
    /// Compared against detection confidence, on a 0 to 1 scale.
    /// </summary>
    public double ConfidenceThreshold { get; set; } = 0.70;
    public bool FillDates { get; set; } = true;
    public ReviewSettings Review { get; set; } = new();

    /// <summary>The publisher's usage statistics: off until the signer switches them on.</summary>
    public bool UsageStats { get; set; }

    /// <summary>When the signer chose the usage-statistics setting; null while they have not been asked.</summary>
    public DateTimeOffset? UsageStatsChosenAt { get; set; }

    /// <summary>The interface language the signer chose.</summary>
    public string? Language { get; set; }

    /// <summary>The commercial terms version the signer accepted; empty until accepted.</summary>
    public string? AcceptedLicense { get; set; }

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Profile (de)serialization goes through the source-generated context built on the Json options.
    internal static readonly StoreJsonContext JsonStore = new(Json);

    [JsonIgnore]
    public bool IsSetUp => !string.IsNullOrWhiteSpace(Signatory.Name);

    /// <summary>
    /// The signer's company, one form consistently: the register form when set, otherwise the first company name.
    /// Without any company, the signatory's name, or else a localized placeholder for the signer.
    /// </summary>
    [JsonIgnore]
    public string DisplayCompany
    {
        get
        {
            // The register form when one is set; otherwise the first company NAME.
            if (!string.IsNullOrWhiteSpace(Company))
                return Detection.CompanyNames.KeepFormTogether(Company.Trim());
            // Blank entries are skipped, so a list of only blanks falls through to the signatory's
            // name.
            var name = CompanyNames.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            if (name != null)
                return Detection.CompanyNames.KeepFormTogether(name.Trim());
            return !string.IsNullOrWhiteSpace(Signatory.Name) ? Signatory.Name.Trim()
                : Localizer.Pick("the signer", "підписанта", "подписанта", "podpisującego");
        }
    }

    [JsonIgnore]
    public double SignatureHeightPt => SignatureHeightMm / 25.4 * 72;

    /// <summary>A fresh profile with defaults.</summary>
    public static SignerProfile CreateEmpty() => new();

    // %APPDATA%\TalreRia\; %TALRERIA_HOME% moves the profile elsewhere.
    public static string DefaultDirectory => HomeOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalreRia");

    /// <summary>The %TALRERIA_HOME% override, resolved; null when the override is not in effect.</summary>
    public static string? HomeOverride
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("TALRERIA_HOME");
            // An empty variable counts as unset; a relative value resolves against the current
            // directory at the time of the call, not at startup.
            return string.IsNullOrEmpty(env) ? null : Path.GetFullPath(env);
        }
    }
    public static string DefaultPath => Path.Combine(DefaultDirectory, "profile.json");

    public static SignerProfile LoadOrDefault(string? path = null)
    {
        path ??= DefaultPath;
        if (!File.Exists(path)) return CreateEmpty();
        SignerProfile p;
        try
        {
            // A file holding the literal null deserializes to null, which also yields an empty
            // profile, but without setting LastLoadProblem.
            p = JsonSerializer.Deserialize(File.ReadAllText(path), JsonStore.SignerProfile) ?? CreateEmpty();
        }
        catch (JsonException ex)
        {
            // A corrupt profile file must not lock every front-end out:
            // set the unreadable file aside and let the signer start afresh.
            LastLoadProblem = ex.Message;
            // The set-aside name carries a second-resolution timestamp, so a repeat failure within
            // the same second overwrites the earlier copy; a move that fails is ignored and the
            // empty profile is still returned.
            try { File.Move(path, path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); }
            catch (Exception setAside) when (setAside is IOException or UnauthorizedAccessException) { /* the load still falls back */ }
            return CreateEmpty();
        }
        // JSON can carry an explicit null for these objects; restoring them keeps IsSetUp and
        // other readers free of null checks.
        p.Signatory ??= new TeamMember();
        p.Review ??= new ReviewSettings();
        // A relative signature path in the JSON resolves against the profile's own directory.
        var sigPath = p.SignatureImagePath;
        if (!string.IsNullOrEmpty(sigPath) && !Path.IsPathRooted(sigPath))
            p.SignatureImagePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, sigPath));
        return p;
    }

    /// <summary>
    /// Why a <see cref="LoadOrDefault"/> fell back to the defaults (profile.json unparseable
    /// even though the file exists), or null when no load has fallen back.
    /// </summary>
    public static string? LastLoadProblem { get; private set; }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // GetDirectoryName is non-null for any full file path; a bare root would throw here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // Writing to a side file first means a crash mid-write leaves the previous profile.json
        // intact; only the final move replaces it.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonStore.SignerProfile));
        File.Move(tmp, path, overwrite: true);
    }

    public string? ResolveSignatureImage(string? overridePath = null)
    {
        // Order is the precedence: an explicit override, then the profile's path, then
        // signature.png beside the profile; a candidate that no longer exists on disk is skipped.
        foreach (var c in new[] { overridePath, SignatureImagePath, Path.Combine(DefaultDirectory, "signature.png") })
            if (!string.IsNullOrWhiteSpace(c) && File.Exists(c)) return c;
        return null;
    }
}
