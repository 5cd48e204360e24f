/*
 * Sorts a stream of rows by SourceKey in ordinal order without holding them all in memory. Rows go
 * into sorted JSON-lines chunk files in a temporary directory, which a priority queue then merges.
 * Each output key becomes a JSON array of the key and its repeat count.
 */
using System.Text.Json;
using Garvibex.Converter.Core.Contracts;
namespace Garvibex.Converter.Core.Transfer;
public static class StableRowSpool{
    public static async IAsyncEnumerable<SourceRowDto> Sort(IAsyncEnumerable<SourceRowDto>input,[System.Runtime.CompilerServices.EnumeratorCancellation]CancellationToken ct){
        var root=Path.Combine(Path.GetTempPath(),"garvibex-converter-spool-"+Guid.NewGuid());Directory.CreateDirectory(root);var files=new List<string>();
        async Task ChunkAsync(List<SourceRowDto>rows){
            var f=Path.Combine(root,files.Count+".jsonl");files.Add(f);
            await using var writer=new StreamWriter(f,false,new System.Text.UTF8Encoding(false));
            foreach(var r in rows.OrderBy(x=>x.SourceKey,StringComparer.Ordinal))await writer.WriteLineAsync(JsonSerializer.Serialize(r).AsMemory(),ct);
        }
        var readers=new List<StreamReader>();
        try{var rows=new List<SourceRowDto>();long bytes=0;
            // A chunk is flushed once the UTF-8 size of the buffered rows' JSON reaches 4 MiB; any
            // remainder is flushed after the loop.
            await foreach(var r in input.WithCancellation(ct)){rows.Add(r);bytes+=System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(r));if(bytes>=4*1024*1024){await ChunkAsync(rows);rows=[];bytes=0;}}
            if(rows.Count>0)await ChunkAsync(rows);
            var q=new PriorityQueue<(SourceRowDto Row,int File),string>(StringComparer.Ordinal);
            // Seeds the queue with the first row of each chunk; an empty file adds nothing.
            for(int i=0;i<files.Count;i++){var sr=new StreamReader(files[i]);readers.Add(sr);var line=await sr.ReadLineAsync(ct);if(line is not null){var row=JsonSerializer.Deserialize<SourceRowDto>(line)!;q.Enqueue((row,i),row.SourceKey);}}
            string? previous=null;long ordinal=0;
            while(q.TryDequeue(out var item,out _)){ct.ThrowIfCancellationRequested();ordinal=item.Row.SourceKey==previous?ordinal+1:0;previous=item.Row.SourceKey;
                // The ordinal restarts at 0 for each new key, so keys a, a, b become ["a",0],
                // ["a",1], ["b",0].
                yield return item.Row with{SourceKey=JsonSerializer.Serialize(new object[]{previous,ordinal})};
                // Refills from the file just consumed, so each chunk has at most one row in the
                // queue.
                var line=await readers[item.File].ReadLineAsync(ct);if(line is not null){var row=JsonSerializer.Deserialize<SourceRowDto>(line)!;q.Enqueue((row,item.File),row.SourceKey);}
            }
        }finally{foreach(var reader in readers)reader.Dispose();if(Directory.Exists(root))Directory.Delete(root,true);}
    }
}
