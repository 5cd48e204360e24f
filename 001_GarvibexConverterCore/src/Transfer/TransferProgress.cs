/*
 * Progress snapshot with per-table and overall counts plus completed-table totals.
 */
namespace Garvibex.Converter.Core.Transfer;
public sealed record TransferProgress(
    string Table,long TableProcessed,long TableTotal,
    long Processed,long Total,bool Completed=false,int CompletedTables=0,int TotalTables=0);
