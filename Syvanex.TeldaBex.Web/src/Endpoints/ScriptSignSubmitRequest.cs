/*
 * Defines the request body for submitting a script to be signed: file name, script content,
 * template id and signer name.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Microsoft.AspNetCore.Authorization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Syvanex.TeldaBex.Web.Endpoints;

public sealed record ScriptSignSubmitRequest(string FileName, string ScriptContent, string TemplateId, string SignerName);
