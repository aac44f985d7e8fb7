/*
 * Key usage bits combine with |; for example, DigitalSignature | KeyEncipherment is 5, and None is
 * 0.
 */
using System;
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

[Flags]
public enum KeyUsageFlags
{
    None = 0,
    DigitalSignature = 1 << 0,
    NonRepudiation = 1 << 1,
    KeyEncipherment = 1 << 2,
    DataEncipherment = 1 << 3,
    KeyAgreement = 1 << 4,
    KeyCertSign = 1 << 5,
    CrlSign = 1 << 6,
    EncipherOnly = 1 << 7,
    DecipherOnly = 1 << 8
}
