/*
 * Example of the library: a LoginKeychainKeyProtector over the agent core's process runner and a
 * console logger protects a key blob and unprotects it. The first run creates the master key in the
 * login keychain (and logs that); later runs read it back from there.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.UserAgent.Mac.Crypto;

using var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole(o => o.SingleLine = true));
var protector = new LoginKeychainKeyProtector(new ProcessRunner(), loggerFactory.CreateLogger<LoginKeychainKeyProtector>());

var keyBlob = RandomNumberGenerator.GetBytes(32);
var protectedBlob = protector.Protect(keyBlob);
var unprotected = protector.Unprotect(protectedBlob);
Console.WriteLine($"Protected a {keyBlob.Length}-byte key blob into {protectedBlob.Length} bytes; unprotected it: {(unprotected.AsSpan().SequenceEqual(keyBlob) ? "the same bytes" : "different bytes")}.");
