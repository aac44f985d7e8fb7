/*
 * Describes one agent group: its name, priority, enrollment toggle, optional machine and user
 * templates, a WinRM-over-HTTPS flag and a set of macOS Wi-Fi profile settings, together with the
 * rules and devices that belong to it. Some macOS fields carry defaults and others start null, and
 * MacProfileEnabled is their master toggle.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AgentGroup
{
    /// <summary>
    /// Every new group starts at the same Priority of 100, so groups tie until it is changed.
    /// </summary>
    public int    Priority                     { get; set; } = 100;
    /// <summary>
    /// These macOS defaults are plain strings, not enums, so this class accepts any value.
    /// </summary>
    public string MacProfileEncryptionType     { get; set; } = "WPA2";
    public bool   MacProfileAutoJoin           { get; set; } = true;
    public string MacProfileAuthMode           { get; set; } = "MachineAndLoginWindow";
    public bool   MacProfileDisableMacRandomization { get; set; } = true;

    public Guid     Id          { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string?  Description { get; set; }
    /// <summary>
    /// Both template links are optional; null means the group names no template of that kind.
    /// </summary>
    public Guid?    MachineTemplateId { get; set; }
    public Guid?    UserTemplateId    { get; set; }
    public bool     EnrollmentEnabled  { get; set; } = true;
    /// <summary>
    /// When true, the device's agent is configured for WinRM over HTTPS.
    /// </summary>
    public bool     EnableWinRmHttps   { get; set; }

    /// <summary>
    /// Master toggle for the macOS profile fields below.
    /// </summary>
    public bool     MacProfileEnabled                 { get; set; }

    /// <summary>SSID string for managed Wi-Fi profile.</summary>
    public string?  MacProfileSsid                    { get; set; }
    public string?  MacProfileTrustedServerNames      { get; set; }
    /// <summary>Whether the Wi-Fi SSID is flagged as hidden.</summary>
    public bool     MacProfileHiddenNetwork           { get; set; }
    /// <summary>
    /// The extra CA Ids and PEMs are each one nullable string, so any list of CAs they carry is
    /// packed into a single value.
    /// </summary>
    public string?  MacProfileExtraCaIds              { get; set; }
    public string?  MacProfileExtraCaPems             { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Both collections start empty and are init-only, so the collection objects are fixed after
    /// construction while their contents can change.
    /// </summary>
    public ICollection<AgentGroupRule> Rules   { get; init; } = [];
    public ICollection<Device>         Devices { get; init; } = [];
}
