/*
 * Latest-release description: dotted version, hex SHA-256 digest, package download URL.
 */
#nullable enable

namespace Garvibex.Converter.Core.Updates;

public sealed record UpdateManifest(string Version, string Sha256, string Url);
