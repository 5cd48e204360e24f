/*
 * Uploads each manifest table from a source adapter to the converter API in batches, resuming a
 * session whose id is saved in a checkpoint file. Run starts or reloads the session, checks the
 * destination company, then streams each table's rows into batches. A batch is flushed at 250 rows
 * or before its serialized size would pass 7 MiB. When the session has a baseline, each batch
 * first asks the API which rows are unchanged and sends those rows without values. After every
 * table passes its row-count check, the session is archived.
 */
using System.Text.Json;
using Garvibex.Converter.Core.Api;
using Garvibex.Converter.Core.Contracts;
using Garvibex.Converter.Core.Sources;

namespace Garvibex.Converter.Core.Transfer;

public sealed class TransferCoordinator(ConverterApi api, string checkpointDirectory)
{
    /// <summary>
    /// 7 * 1024 * 1024 = 7,340,032 bytes, used both as the limit for a single row and for the
    /// summed row sizes of one batch.
    /// </summary>
    private const int MaximumRowBytes = 7 * 1024 * 1024;

    public async Task<MigrationStatusDto> Run(ISourceAdapter source, StartMigrationDto manifest, int destinationCompany, IProgress<string> progress, CancellationToken ct, bool createNew = false, IProgress<TransferProgress>? details = null)
    {
        Directory.CreateDirectory(checkpointDirectory);
        // A change to any of these inputs, including the serialized table list, yields a different
        // key and therefore a separate checkpoint file and session.
        var resumeKey = SourceSafety.ResumeKey(api.Endpoint.ToString(), destinationCompany, manifest.SourceSystem + "|" + manifest.SourceIdentity, manifest.SourceRevision, manifest.SourceCompany + "|" + JsonSerializer.Serialize(manifest.Tables));
        var file = Path.Combine(checkpointDirectory,resumeKey + ".json");
        MigrationStatusDto status;
        // With createNew set, an existing checkpoint is ignored and overwritten with the new
        // session id.
        if (!createNew && File.Exists(file))
            status = await api.Status(JsonSerializer.Deserialize<Guid>(await File.ReadAllTextAsync(file, ct)), ct);
        else
        {
            status = await api.Start(manifest, ct);
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(status.Id), ct);
        }
        // Stops a checkpointed session from another company being continued.
        if (status.CompanyId != destinationCompany)
            throw new InvalidDataException("Empresa de destino mudou. Faça login novamente.");

        var total = manifest.Tables.Sum(x=>x.RowCount);
        // Rows per table already recorded by the server, summed over its batches, so progress
        // starts from the server's count.
        var confirmed = status.Batches.GroupBy(x=>x.TableName).ToDictionary(x=>x.Key,x=>x.Sum(b=>(long)b.RowCount));
        // An archived session is reported complete without reading the source.
        if (status.State == "Archived")
        {
            details?.Report(new("Acervo concluído", total, total, total, total, true, manifest.Tables.Count, manifest.Tables.Count));
            return status;
        }
        foreach (var table in manifest.Tables)
        {
            // Each table is read from its first row and its batch sequence restarts at 0, even
            // when resuming.
            var sequence = 0;
            var read = 0L;
            var rows = new List<SourceRowDto>();
            var bytes = 0;
            var reader = source.Read(table, manifest.SourceCompany, ct);
            if (table.IdentityStrategy == "row-content") reader = StableRowSpool.Sort(reader, ct);
            await foreach (var row in reader)
            {
                var rowBytes = JsonSerializer.SerializeToUtf8Bytes(row).Length;
                if (rowBytes > MaximumRowBytes) throw new InvalidDataException("Registro de " + table.Name + " excede 7 MiB; exige extração de anexos em streaming.");
                // Flushes before adding when this row would overflow the batch: 5 MiB buffered
                // plus a 3 MiB row flushes first, and the new batch starts with the 3 MiB row.
                if (rows.Count > 0 && bytes + rowBytes > MaximumRowBytes) await Flush();
                rows.Add(row);
                bytes += rowBytes;
                read++;
                if (rows.Count == 250) await Flush();
            }
            if (rows.Count > 0) await Flush();
            // Runs only after every batch of the table has been uploaded.
            if (read != table.RowCount) throw new InvalidDataException("A contagem de " + table.Name + " mudou durante a extração. Use uma cópia consistente.");

            async Task Flush()
            {
                var batch = new UploadBatchDto { Sequence = sequence, Rows = rows };
                var reused = 0;
                // Perform a compact flow check. Unchanged records are only remapped, not uploaded again.
                if (status.BaselineSessionId is not null)
                {
                    var fingerprints = rows.Select(row => new SourceFingerprintDto(row.SourceKey, SourceContent.Hash(row.Values))).ToList();
                    var same = await api.Compare(status.Id, table.Name, fingerprints, ct);
                    // Only keys returned by Compare keep their hash, and those rows are sent with
                    // empty values.
                    var hashes = fingerprints.Where(x => same.Contains(x.SourceKey, StringComparer.Ordinal)).ToDictionary(x => x.SourceKey, x => x.Hash);
                    reused = hashes.Count;
                    batch = batch with { ReuseHashes = hashes, Rows = rows.Select(row => hashes.ContainsKey(row.SourceKey) ? row with { Values = new Dictionary<string, JsonElement>() } : row).ToList() };
                }
                await api.Upload(status.Id, table.Name, batch, ct);
                // Max keeps the count from dropping below the server's total while rows are
                // re-read from the start.
                confirmed[table.Name] = Math.Max(confirmed.GetValueOrDefault(table.Name), read);
                details?.Report(new(table.Name, read, table.RowCount, confirmed.Values.Sum(), total, false, manifest.Tables.Count(t=>confirmed.GetValueOrDefault(t.Name) >= t.RowCount), manifest.Tables.Count));
                progress.Report($"{table.Name}: {read:N0}/{table.RowCount:N0} — lote {sequence+1} confirmado"+(reused>0?$"; {reused:N0} registros idênticos reaproveitados sem reenviar o conteúdo":""));
                sequence++;rows = [];bytes=0;
            }
        }
        // Reached only after every table's read count matched its manifest count.
        var archived = await api.Archive(status.Id, ct);
        details?.Report(new("Acervo concluído", total, total, total, total, true, manifest.Tables.Count, manifest.Tables.Count));
        return archived;
    }
}
