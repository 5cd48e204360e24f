/*
 * Download progress snapshot; TotalBytes is null without a Content-Length header.
 */
#nullable enable

namespace Garvibex.Converter.Core.Updates;

public sealed record UpdateDownloadProgress(long DownloadedBytes, long? TotalBytes, bool Verifying = false);
