/*
 * Declares the request bodies for creating and updating a DNS provider account. Each body carries
 * a name and a provider type, plus nullable credential and zone fields for Cloudflare, Route 53
 * and Azure DNS.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// The fields for every provider sit in one flat record. ProviderType is a free string, so the
/// record itself does not tie it to which fields are filled.
/// </summary>
internal sealed record CreateDnsProviderRequest(
    string Name,
    string ProviderType,
    string? CloudflareApiToken,
    string? CloudflareAccountId,
    string? CloudflareZoneId,
    string? Route53AccessKeyId,
    string? Route53SecretAccessKey,
    string? Route53Region,
    string? Route53HostedZoneId,
    string? AzureTenantId,
    string? AzureClientId,
    string? AzureClientSecret,
    string? AzureSubscriptionId,
    string? AzureResourceGroup,
    string? AzureZoneName);

/// <summary>
/// Has the same members, in the same order, as the create body, but it is a separate record type.
/// </summary>
internal sealed record UpdateDnsProviderRecordRequest(
    string Name,
    string ProviderType,
    string? CloudflareApiToken,
    string? CloudflareAccountId,
    string? CloudflareZoneId,
    string? Route53AccessKeyId,
    string? Route53SecretAccessKey,
    string? Route53Region,
    string? Route53HostedZoneId,
    string? AzureTenantId,
    string? AzureClientId,
    string? AzureClientSecret,
    string? AzureSubscriptionId,
    string? AzureResourceGroup,
    string? AzureZoneName);
