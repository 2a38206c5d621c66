/*
 * Declares two disposable partial classes, ServerEncryption and SessionCrypto, plus a static
 * ClientEncryptionHelper class with no members.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraneZa.Server;

public partial class ServerEncryption : IDisposable
{
}

public partial class SessionCrypto : IDisposable
{
}

public static class ClientEncryptionHelper
{
}
