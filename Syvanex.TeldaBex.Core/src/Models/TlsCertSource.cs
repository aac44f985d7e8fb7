/*
 * Stored as a number in the server settings JSON. The PFX-backed sources run contiguously from
 * SelfSigned to Deployment (the Kestrel overrides writer tests that range); File and Store come
 * after it. Upload is the uploaded-PFX source under its older name.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum TlsCertSource
{
    None,
    SelfSigned,
    UploadedPfx,
    Acme,
    Generated,
    Es2GeneratedPfx,
    Es31ImportedPfx,
    Deployment,
    File,
    Store,
    Upload = UploadedPfx
}
