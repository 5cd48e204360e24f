/*
 * Checks the backend for a newer manifest, then streams the package to a uniquely named .zip,
 * capping its size, reporting progress and verifying its SHA-256 before returning the path. Any
 * failure after the file is named deletes the partial file and rethrows.
 */
#nullable enable

using System.Net.Http.Json;

namespace Garvibex.Converter.Core.Updates;

public sealed class UpdateClient(HttpClient http)
{
  public async Task<UpdateManifest?> Check(Uri backend, string current, CancellationToken ct)
  {
    using var response = await http.GetAsync(new Uri(backend, "api/v1/converter-updates/latest"), ct);
    // A 204 reply means no update; other error codes throw on the next line, and a null or
    // not-newer manifest also yields null.
    if (response.StatusCode is System.Net.HttpStatusCode.NoContent)
      return null;
    response.EnsureSuccessStatusCode();
    var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(ct);
    return manifest is not null && UpdatePackage.IsNewer(manifest.Version, current) ? manifest : null;
  }

  public async Task<string> Download(Uri backend, UpdateManifest manifest, string directory, CancellationToken ct,
    IProgress<UpdateDownloadProgress>? progress = null)
  {
    var uri = new Uri(manifest.Url);
    // Authority includes any non-default port, so the same host on another port is refused.
    if (uri.Scheme != backend.Scheme || uri.Authority != backend.Authority)
      throw new InvalidDataException("O manifesto aponta para outro servidor.");
    Directory.CreateDirectory(directory);
    string path = Path.Combine(directory, Guid.NewGuid() + ".zip");
    try
    {
      using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
      response.EnsureSuccessStatusCode();
      long? length = response.Content.Headers.ContentLength;
      // The cap is 512 × 1024 × 1024 = 536,870,912 bytes; the declared length is checked here and
      // the running total below catches absent or understated headers.
      if (length is > 512L * 1024 * 1024)
        throw new InvalidDataException("Download excede 512 MiB.");
      long total = 0;
      var watch = System.Diagnostics.Stopwatch.StartNew();
      progress?.Report(new(0, length));
      await using (var input = await response.Content.ReadAsStreamAsync(ct))
      await using (var output = File.Create(path))
      {
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
          total += read;
          if (total > 512L * 1024 * 1024)
            throw new InvalidDataException("Download excede 512 MiB.");
          await output.WriteAsync(buffer.AsMemory(0, read), ct);
          // Reports are throttled to about one per 100 ms, besides the initial zero report and the
          // final verifying one.
          if (watch.ElapsedMilliseconds >= 100)
          {
            progress?.Report(new(total, length));
            watch.Restart();
          }
        }
      }
      if (length is not null && length.Value != total)
        throw new InvalidDataException("Download da atualização incompleto.");
      progress?.Report(new(total, length, Verifying: true));
      await UpdatePackage.Verify(path, manifest.Sha256, ct);
      return path;
    }
    catch
    {
      if (File.Exists(path)) File.Delete(path);
      throw;
    }
 }
}
