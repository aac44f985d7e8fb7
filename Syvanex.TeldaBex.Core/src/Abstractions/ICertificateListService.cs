using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;


namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>Filter + paginate certificate-inventory rows.</summary>
public sealed record CertificateListFilter(
    int                  Page,
    int                  PageSize,
    CertificateStatus?   Status     = null,
    string?              Search     = null,
    Guid?                CaId       = null,
    Guid?                TemplateId = null,
    string?              Serial     = null,
    EnrollmentProtocol?  IssuedVia  = null,
    DateTime?            IssuedFrom = null,
    DateTime?            IssuedTo   = null,
    DateTime?            ExpiresFrom = null,
    DateTime?            ExpiresTo   = null);

/// <summary>Tally of devices by status.</summary>
public sealed record DeviceStatusSummary(
    int Total,
    int Online,
    int Offline,
    int Disabled,
    int PendingReenroll,
    int PendingDelete);
