/*
 * Serves the admin console's settings endpoints: each handler takes a bound request or query plus
 * injected repositories and services, checks input, saves through the repository, and returns the
 * same view models that the matching GET returns. The TLS handlers (server settings, self-signed
 * regeneration, PFX upload) share one sequence: save the settings, let the TLS service set up the
 * certificate, then rewrite the Kestrel override file with the stored ports. The restart endpoint
 * is how those port and certificate changes are applied. CRL and alert handlers re-read their data
 * after saving, so the response shows what was stored.
 */
using Serilog;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Background;
using Syvanex.TeldaBex.Data.Repositories;
using Syvanex.TeldaBex.Web.Infrastructure;


namespace Syvanex.TeldaBex.Web.Endpoints
{
	public static partial class BffEndpoints
	{
/// <summary>
/// Returns the last lines of the newest web log, chosen by last write time, not by the date in the
/// file name.
/// </summary>
private static async Task<IResult> GetLogTail(HttpRequest request, IConfiguration configuration, CancellationToken ct) {
	// A configured directory always wins; otherwise Windows uses the machine-wide application data
	// folder and other systems use a relative "logs" folder.
	string logDir = configuration["TeldaBex:LogDirectory"]
	                ?? (OperatingSystem.IsWindows()
		                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			                "Syvanex", "TeldaBex", "Logs")
		                : "logs");

	// A missing directory or no matching file is not an error: the client gets an empty list and a
	// null file name.
	if (!Directory.Exists(logDir))
	{
		return Results.Ok(new { lines = Array.Empty<string>(), file = (string?)null });
	}

	var logFile = Directory.EnumerateFiles(logDir, "teldabex-web-*.log")
		.OrderByDescending(f => File.GetLastWriteTimeUtc(f))
		.FirstOrDefault();

	if (logFile is null)
	{
		return Results.Ok(new { lines = Array.Empty<string>(), file = (string?)null });
	}

	// Examples: "?lines=5000" becomes 2000, "?lines=0" becomes 1, and a missing or non-numeric
	// value gives 500.
	var linesParam = request.Query["lines"].FirstOrDefault();
	var requestedLines = int.TryParse(linesParam, out var n)
		? Math.Clamp(n, 1, 2000)
		: 500;

	// The file is opened with FileShare.ReadWrite so the writer is never blocked.
	string[] tail;
	// The whole file is read and only its end is kept, so the reply never exceeds 2000 lines
	// however large the file is.
	try
	{
		using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		using var reader = new StreamReader(stream);
		var allLines = new List<string>();
		while (await reader.ReadLineAsync(ct) is { } line)
		{
			allLines.Add(line);
		}

		// With 120 lines and 500 requested, all 120 are returned; with 3000 lines and 500
		// requested, the first 2500 are skipped.
		tail = allLines.Count <= requestedLines
			? allLines.ToArray()
			: allLines.Skip(allLines.Count - requestedLines).ToArray();
	}
	catch (IOException)
	{
		tail = Array.Empty<string>();
	}

	return Results.Ok(new { lines = tail, file = Path.GetFileName(logFile) });
}

private static async Task<IResult> GetAgentSettings(ISystemSettingsRepository repo, CancellationToken ct) {
	return Results.Ok(MapAgentSettings(await repo.GetAgentDefaultsAsync(ct)));
}

/// <summary>
/// Request fields that are null fall back to the built-in subject, SAN and template defaults; the
/// numeric fields are stored as sent.
/// </summary>
private static async Task<IResult> UpdateAgentSettings(UpdateAgentSettingsRequest req, ISystemSettingsRepository repo, HttpContext ctx, CancellationToken ct) {
	var defaults = new AgentDefaultSettings
	{
		HeartbeatIntervalSeconds = req.HeartbeatIntervalSeconds,
		EnrollmentPollIntervalSeconds = req.EnrollmentPollIntervalSeconds,
		RenewalCheckIntervalSeconds = req.RenewalCheckIntervalSeconds,
		RequestTimeoutSeconds = req.RequestTimeoutSeconds,
		RejectedRetrySeconds = req.RejectedRetrySeconds,
		MachineSubjectTemplate = req.MachineSubjectTemplate ?? "CN={fqdn}",
		MachineSanTemplates = req.MachineSanTemplates ?? new List<string> { "DNS:{fqdn}" },
		MachineKeySize = req.MachineKeySize,
		MachineTemplateId = req.MachineTemplateId ?? new Guid("11111111-0000-0000-0000-000000000002"),
		UserSubjectTemplate = req.UserSubjectTemplate ?? "CN={upn}",
		UserSanTemplates = req.UserSanTemplates ?? new List<string> { "UPN:{upn}" },
		UserKeySize = req.UserKeySize,
		UserTemplateId = req.UserTemplateId ?? new Guid("11111111-0000-0000-0000-000000000001"),
	};

	// The response is built from the object just saved, not read back from the repository.
	await repo.SaveAgentDefaultsAsync(defaults, ctx.User.Identity?.Name, ct);
	return Results.Ok(MapAgentSettings(defaults));
}

private static async Task<IResult> GetServerSettings(ISystemSettingsRepository repo, IServerTlsCertificateService tls, CancellationToken ct) {
	return Results.Ok(MapServerSettings(await repo.GetServerSettingsAsync(ct), tls.GetCurrentInfo()));
}

private static async Task<IResult> UpdateServerSettings(UpdateServerSettingsRequest req, ISystemSettingsRepository repo, IServerTlsCertificateService tls, IWebHostEnvironment env, IConfiguration config, HttpContext ctx, CancellationToken ct) {
	// These zero checks run before the range checks, so zero gets its own message instead of the
	// generic range error.
	if (req.HttpPort == 0)
	{
		return Results.BadRequest(new { error = "The HTTP port cannot be disabled — it serves CRL/OCSP and ACME HTTP-01, which must stay reachable over plain HTTP." });
	}

	if (req.HttpsPort == 0)
	{
		return Results.BadRequest(new { error = "The HTTPS port cannot be disabled — this console must always be reachable over TLS." });
	}

	if (req.HttpPort != 0 && (req.HttpPort < 1 || req.HttpPort > 65535))
	{
		return Results.BadRequest(new { error = "HTTP port must be between 1 and 65535." });
	}

	if (req.HttpsPort != 0 && (req.HttpsPort < 1 || req.HttpsPort > 65535))
	{
		return Results.BadRequest(new { error = "HTTPS port must be between 1 and 65535." });
	}

	// Only the port numbers are compared, so 80 for HTTP and 80 for HTTPS is rejected.
	if (req.HttpPort != 0 && req.HttpsPort != 0 && req.HttpPort == req.HttpsPort)
	{
		return Results.BadRequest(new { error = "HTTP port and HTTPS port must be different — using the same port for both makes Kestrel fail to bind at all on the next restart." });
	}

	var source = req.TlsCertSource switch
	{
		"SelfSigned" => TlsCertSource.SelfSigned,
		"UploadedPfx" => TlsCertSource.UploadedPfx,
		"Manual" or "Acme" => TlsCertSource.Acme,
		_ => TlsCertSource.None,
	};

	// Any unrecognised mode string maps to None and is rejected here, so an unknown value is never
	// saved.
	if (req.HttpsPort != 0 && source == TlsCertSource.None)
	{
		return Results.BadRequest(new { error = "Select a TLS certificate mode when HTTPS is enabled." });
	}

	// The FQDN comes from the configured server URL and is passed to the Kestrel override writer
	// below.
	var sys = await repo.GetAsync(ct);
	var serverFqdn = ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl);
	var settings = sys.ServerSettings;

	// UploadedPfx mode needs a PFX that was already stored through the upload endpoint; this
	// request never carries one.
	if (req.HttpsPort != 0 && source == TlsCertSource.UploadedPfx && string.IsNullOrWhiteSpace(settings.EncryptedServerPfx))
	{
		return Results.BadRequest(new { error = "Upload a PFX certificate before selecting 'Upload PFX' mode." });
	}

	settings.HttpPort = req.HttpPort;
	settings.HttpsPort = req.HttpsPort;
	// Saving clears any thumbprint and resets the store location, so the certificate comes only
	// from the chosen source.
	settings.TlsCertSource = req.HttpsPort != 0 ? source : TlsCertSource.None;
	settings.CertThumbprint = null;
	settings.CertStoreLocation = "LocalMachine";
	// HSTS is switched off whenever HTTPS is off, and a max age of zero or less becomes 365 days.
	settings.HstsEnabled = req.HstsEnabled && req.HttpsPort != 0;
	settings.HstsMaxAgeDays = req.HstsMaxAgeDays > 0 ? req.HstsMaxAgeDays : 365;

	await repo.SaveServerSettingsAsync(settings, ctx.User.Identity?.Name, ct);

	// A self-signed certificate is created only if no encrypted PFX is stored yet, so an existing
	// one is kept.
	if (req.HttpsPort != 0 && source == TlsCertSource.SelfSigned && string.IsNullOrWhiteSpace(settings.EncryptedServerPfx))
	{
		await tls.RegenerateSelfSignedAsync(ctx.User.Identity?.Name, ct);
	}

	// The override file is written after the certificate step, so it reflects the final settings;
	// the listeners change only after the service restarts.
	KestrelOverridesWriter.Write(settings, serverFqdn, ResolveKestrelOverridesPath(env, config));
	return Results.Ok(MapServerSettings(await repo.GetServerSettingsAsync(ct), tls.GetCurrentInfo()));
}

/// <summary>
/// Builds a new self-signed certificate on demand and makes sure HTTPS has a port before the
/// overrides are rewritten.
/// </summary>
private static async Task<IResult> RegenerateSelfSignedCertificate(ISystemSettingsRepository repo, IServerTlsCertificateService tls, IWebHostEnvironment env, IConfiguration config, HttpContext ctx, CancellationToken ct) {
	var actor = ctx.User.Identity?.Name;
	try
	{
		await tls.RegenerateSelfSignedAsync(actor, ct);
	}
	catch (Exception ex)
	{
		// Every failure, not only expected ones, becomes a 500 problem response that includes the
		// exception message.
		return Results.Problem("Failed to generate self-signed certificate: " + ex.Message, statusCode: 500);
	}

	var sys = await repo.GetAsync(ct);
	var serverFqdn = ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl);
	var settings = await repo.GetServerSettingsAsync(ct);
	// A certificate is useless without a listener, so a disabled HTTPS port is set to 443 and
	// saved before the overrides are written.
	if (settings.HttpsPort == 0)
	{
		settings.HttpsPort = 443;
		await repo.SaveServerSettingsAsync(settings, actor, ct);
	}

	KestrelOverridesWriter.Write(settings, serverFqdn, ResolveKestrelOverridesPath(env, config));
	return Results.Ok(MapServerSettings(settings, tls.GetCurrentInfo()));
}

/// <summary>
/// The PFX comes as base64 in JSON; bad base64 and PFX errors that the TLS service raises as
/// InvalidOperationException both become 400 responses.
/// </summary>
private static async Task<IResult> UploadServerPfx(UploadPfxRequest req, ISystemSettingsRepository repo, IServerTlsCertificateService tls, IWebHostEnvironment env, IConfiguration config, HttpContext ctx, CancellationToken ct) {
	if (string.IsNullOrWhiteSpace(req.PfxBase64))
	{
		return Results.BadRequest(new { error = "No PFX file supplied." });
	}

	byte[] pfxBytes;
	try
	{
		pfxBytes = Convert.FromBase64String(req.PfxBase64);
	}
	catch (FormatException)
	{
		return Results.BadRequest(new { error = "PFX payload is not valid base64." });
	}

	var actor = ctx.User.Identity?.Name;
	try
	{
		// Other exception types are not caught here and propagate out of the handler.
		await tls.ApplyPfxAsync(pfxBytes, req.Password, TlsCertSource.UploadedPfx, actor, ct);
	}
	catch (InvalidOperationException ex)
	{
		return Results.BadRequest(new { error = ex.Message });
	}

	var sys = await repo.GetAsync(ct);
	var serverFqdn = ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl);
	var settings = await repo.GetServerSettingsAsync(ct);
	// Same fallback as the self-signed path: a stored certificate with HTTPS off turns HTTPS on at
	// 443.
	if (settings.HttpsPort == 0)
	{
		settings.HttpsPort = 443;
		await repo.SaveServerSettingsAsync(settings, actor, ct);
	}

	KestrelOverridesWriter.Write(settings, serverFqdn, ResolveKestrelOverridesPath(env, config));
	return Results.Ok(MapServerSettings(settings, tls.GetCurrentInfo()));
}

/// <summary>
/// Works out where the console will be reachable after the restart so the client can move there.
/// </summary>
private static async Task<IResult> RestartService(ISystemSettingsRepository repo, IServiceRestarter restarter, HttpContext ctx, ILoggerFactory loggerFactory, CancellationToken ct) {
	// Hosts that cannot restart themselves get a 400 asking the operator to restart by hand.
	if (!restarter.CanRestart)
	{
		return Results.BadRequest(new { error = "Automatic restart is unavailable on this host. Restart the Syvanex TeldaBex Web service manually to apply the change." });
	}

	var sys = await repo.GetAsync(ct);
	var settings = await repo.GetServerSettingsAsync(ct);
	// The HTTPS base URL is built from the saved FQDN and ports, so it already uses any port
	// changed before the restart.
	var url = ServerUrlBuilder.BuildHttpsBase(ServerUrlBuilder.NormalizeFqdn(sys.ServerUrl), settings);

	loggerFactory.CreateLogger("Syvanex.TeldaBex.Server").LogWarning(
		"Service restart requested by {User}; console will return at {Url}.",
		ctx.User.Identity?.Name ?? "(unknown)", url);

	// The delay leaves time for this response to reach the browser; the 4 in the response body has
	// to match it.
	restarter.ScheduleRestart(TimeSpan.FromSeconds(4));
	return Results.Ok(new { url, serviceName = restarter.ServiceName, restartInSeconds = 4 });
}

/// <summary>
/// Lists agent installers from the web root's downloads folder in the order the catalog gives.
/// </summary>
private static IResult ListAgentDownloads(IWebHostEnvironment env) {
	var downloads = new List<object>();
	var webRoot = env.WebRootPath;
	if (!string.IsNullOrEmpty(webRoot))
	{
		var downloadsDir = Path.Combine(webRoot, "downloads");
		if (Directory.Exists(downloadsDir))
		{
			foreach (var file in AgentDownloadCatalog.OrderNewestFirst(new DirectoryInfo(downloadsDir).EnumerateFiles()))
			{
				var platform = AgentDownloadCatalog.ClassifyPlatform(file.Name);
				// Files the catalog cannot tie to a platform are left out, so other files in the
				// folder never appear.
				if (platform is null)
				{
					continue;
				}

				downloads.Add(new
				{
					platform,
					fileName = file.Name,
					sizeBytes = file.Length,
					lastModified = file.LastWriteTimeUtc,
					version = AgentDownloadCatalog.ParseVersion(file.Name),
				});
			}
		}
	}

	// An unset web root or a missing folder gives an empty list, not an error.
	return Results.Ok(downloads);
}

/// <summary>
/// Merges stored CRL timing, system settings, the active CA and the publisher options into one
/// view.
/// </summary>
private static async Task<IResult> GetCrlSettings(ISystemSettingsRepository settingsRepo, ICaRepository caRepo, Microsoft.Extensions.Options.IOptions<CrlPublisherOptions> pubOpts, CancellationToken ct) {
	var crlSettings = await settingsRepo.GetCrlSettingsAsync(ct);
	var sysSettings = await settingsRepo.GetAsync(ct);
	var activeCa = await caRepo.GetActiveAsync(ct);
	return Results.Ok(MapCrlSettings(crlSettings, sysSettings, activeCa, pubOpts.Value));
}

private static async Task<IResult> UpdateCrlSettings(UpdateCrlSettingsRequest req, ISystemSettingsRepository settingsRepo, ICaRepository caRepo, HttpContext ctx, CancellationToken ct) {
	// Limits: full CRL validity 1 to 8760 hours, delta 1 to 168 hours, the regeneration fraction
	// above 0 and at most 1, and checks every 60 to 86400 seconds.
	if (req.FullCrlValidityHours < 1 || req.FullCrlValidityHours > 8760)
	{
		return Results.BadRequest("FullCrlValidityHours must be between 1 and 8760 (1 year).");
	}

	if (req.DeltaCrlValidityHours < 1 || req.DeltaCrlValidityHours > 168)
	{
		return Results.BadRequest("DeltaCrlValidityHours must be between 1 and 168 (1 week).");
	}

	// For example, a fraction of 0.5 with a 24-hour full CRL falls halfway through its 24-hour
	// life; 0 is rejected and 1 is allowed.
	if (req.RegenAfterFraction <= 0d || req.RegenAfterFraction > 1d)
	{
		return Results.BadRequest("RegenAfterFraction must be in (0, 1].");
	}

	if (req.CheckIntervalSeconds < 60 || req.CheckIntervalSeconds > 86400)
	{
		return Results.BadRequest("CheckIntervalSeconds must be between 60 and 86400.");
	}

	var actor = ctx.User.Identity?.Name ?? "unknown";
	var settings = new CrlSettings
	{
		FullCrlValidityHours = req.FullCrlValidityHours,
		DeltaCrlValidityHours = req.DeltaCrlValidityHours,
		RegenAfterFraction = req.RegenAfterFraction,
		CheckIntervalSeconds = req.CheckIntervalSeconds,
	};
	await settingsRepo.SaveCrlSettingsAsync(settings, actor, ct);

	// Every active CA gets the new validity hours copied onto its own record, so the global
	// setting and the CA records stay the same.
	var allCas = await caRepo.GetAllAsync(ct);
	foreach (var ca in allCas.Where(c => c.IsActive))
	{
		ca.CrlValidityHours = req.FullCrlValidityHours;
		ca.DeltaCrlValidityHours = req.DeltaCrlValidityHours;
		await caRepo.UpdateAsync(ca, ct);
	}

	var activeCa = await caRepo.GetActiveAsync(ct);
	var pubOpts = ctx.RequestServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<CrlPublisherOptions>>().Value;
	var sysSettings = await settingsRepo.GetAsync(ct);
	// The response uses the settings object that was just saved, with the CA and system settings
	// read again.
	return Results.Ok(MapCrlSettings(settings, sysSettings, activeCa, pubOpts));
}

/// <summary>
/// Publishes a delta CRL and then a full CRL for every active CA, right away.
/// </summary>
private static async Task<IResult> PublishCrlNow(ICaEngine engine, ICaRepository caRepo, Microsoft.Extensions.Options.IOptions<CrlPublisherOptions> pubOpts, ILoggerFactory lf, HttpContext ctx, CancellationToken ct) {
	if (await caRepo.GetActiveAsync(ct) is null)
	{
		// Returns 404 with a title when no CA is active, before any directory or file is touched.
		return Results.Problem("Initialise a CA before publishing a CRL.", statusCode: 404, title: "No active CA");
	}

	var logger = lf.CreateLogger("Syvanex.TeldaBex.Web.Crl");
	var opts = pubOpts.Value;
	// The output directory is created if needed; if it already exists, nothing changes.
	Directory.CreateDirectory(opts.OutputDirectory);

	var activeCas = (await caRepo.GetAllAsync(ct)).Where(c => c.IsActive).ToList();
	foreach (var ca in activeCas)
	{
		var deltaCrl = await engine.GenerateDeltaCrlAsync(ca.Id, ct);
		var deltaPath = Path.Combine(opts.OutputDirectory, $"{ca.Id}-delta.crl");
		var deltaTmp = deltaPath + ".tmp";
		// Each CRL is written to a ".tmp" file and then moved over the old one, so a reader of the
		// published path sees either the old or the new file, never a partly written one.
		await File.WriteAllBytesAsync(deltaTmp, deltaCrl.DerEncoded, ct);
		File.Move(deltaTmp, deltaPath, overwrite: true);

		var fullCrl = await engine.GenerateFullCrlAsync(ca.Id, ct);
		var fullPath = Path.Combine(opts.OutputDirectory, $"{ca.Id}-full.crl");
		var fullTmp = fullPath + ".tmp";
		await File.WriteAllBytesAsync(fullTmp, fullCrl.DerEncoded, ct);
		File.Move(fullTmp, fullPath, overwrite: true);

		logger.LogInformation(
			"Manual CRL publish triggered by {Actor} for CA {CaId}: full CRL #{Full}, delta CRL #{Delta}.",
			ctx.User.Identity?.Name ?? "unknown", ca.Id, fullCrl.CrlNumber, deltaCrl.CrlNumber);
	}

	// The active CA is read again after publishing, so the response uses the CA's state after
	// generation.
	var updatedCa = await caRepo.GetActiveAsync(ct);
	var settingsRepo = ctx.RequestServices.GetRequiredService<ISystemSettingsRepository>();
	var crlSettings = await settingsRepo.GetCrlSettingsAsync(ct);
	var sysSettings = await settingsRepo.GetAsync(ct);
	return Results.Ok(MapCrlSettings(crlSettings, sysSettings, updatedCa, opts));
}

private static async Task<IResult> GetAlertRouting(IAlertConfigRepository repo, CancellationToken ct) {
	var configs = await repo.GetAllAsync(ct);
	return Results.Ok(configs.Select(a => new
	{
		id = a.Id,
		eventType = a.EventType.ToString(),
		severity = a.Severity.ToString(),
		thresholdValue = a.ThresholdValue,
		sendEmail = a.SendEmail,
		sendWebhook = a.SendWebhook,
		isEnabled = a.IsEnabled,
	}));
}

/// <summary>
/// Only the email and webhook flags are changed here; the enabled flag is not applied.
/// </summary>
private static async Task<IResult> UpdateAlertRouting(UpdateAlertRoutingRequest req, IAlertConfigRepository repo, IAuditRepository audit, HttpContext ctx, CancellationToken ct) {
	if (req.Rows is null || req.Rows.Count == 0)
	{
		return Results.BadRequest("No alert rows supplied.");
	}

	var changed = new List<string>();
	foreach (AlertRoutingRow row in req.Rows)
	{
		// Rows with an unknown id are skipped without an error.
		var config = await repo.GetByIdAsync(row.Id, ct);
		if (config is null)
		{
			continue;
		}

		// A null flag, or one equal to the stored value, changes nothing and does not touch
		// UpdatedAt.
		if (row.SendEmail is bool sendEmail && sendEmail != config.SendEmail)
		{
			config.SendEmail = sendEmail;
			config.UpdatedAt = DateTime.UtcNow;
			// Each change is recorded as "event/severity@threshold=on" or "=off" for the audit
			// text.
			changed.Add($"{config.EventType}/{config.Severity}@{config.ThresholdValue}={(sendEmail ? "on" : "off")}");
		}
		// The webhook flag the same way, recorded as "event/severity@threshold webhook=on".
		if (row.SendWebhook is bool sendWebhook && sendWebhook != config.SendWebhook)
		{
			config.SendWebhook = sendWebhook;
			config.UpdatedAt = DateTime.UtcNow;
			changed.Add($"{config.EventType}/{config.Severity}@{config.ThresholdValue} webhook={(sendWebhook ? "on" : "off")}");
		}
	}

	// Nothing is saved or audited when no row changed.
	if (changed.Count > 0)
	{
		await repo.SaveAsync(ct);
		await audit.AddAsync(new AuditLogEntry
		{
			EventType = "AlertRouting.Updated",
			ActorIdentity = ctx.User?.Identity?.Name ?? "unknown",
			ActorIpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
			ResourceType = "AlertConfig",
			Description = "Alert routing changed: " + string.Join(", ", changed),
		}, ct);
	}

	// The full list is read back and shaped like GetAlertRouting, so the client can replace its
	// table.
	var configs = await repo.GetAllAsync(ct);
	return Results.Ok(configs.Select(a => new
	{
		id = a.Id,
		eventType = a.EventType.ToString(),
		severity = a.Severity.ToString(),
		thresholdValue = a.ThresholdValue,
		sendEmail = a.SendEmail,
		sendWebhook = a.SendWebhook,
		isEnabled = a.IsEnabled,
	}));
}

private static async Task<IResult> GetMailSettings(ISystemSettingsRepository repo, CancellationToken ct) {
	return Results.Ok(MapMailSettings(await repo.GetMailSettingsAsync(ct)));
}
	}
}
