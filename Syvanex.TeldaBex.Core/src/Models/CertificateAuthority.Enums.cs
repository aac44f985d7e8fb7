/*
 * CA kind, key algorithm and key storage choices; the default key algorithm is Rsa2048.
 */
using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Core.Models;

public enum CaType { Root, Intermediate }

public enum KeyAlgorithm { Rsa2048, Rsa4096, EcdsaP256, EcdsaP384 }

public enum KeyStorageProvider { DpapiFile }
