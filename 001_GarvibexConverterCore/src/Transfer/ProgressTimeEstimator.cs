namespace Garvibex.Converter.Core.Transfer;

/// <summary>
/// Projects the remaining time from the rate measured since the first sample after a reset. Until
/// at least minimumTime has passed and minimumItems have been processed since that sample, there
/// is no estimate.
/// </summary>
public sealed class ProgressTimeEstimator(TimeSpan minimumTime, long minimumItems)
{
    private (long Processed, TimeSpan Elapsed)? first;

    public void Reset() => first = null;

    /// <summary>
    /// Null means not enough samples yet; otherwise (total - processed) divided by the measured
    /// rate.
    /// </summary>
    public TimeSpan? Estimate(long processed, long total, TimeSpan elapsed)
    {
        first ??= (processed, elapsed);
        var items = processed - first.Value.Processed;
        var time = elapsed - first.Value.Elapsed;
        if (time < minimumTime || items < minimumItems || items <= 0) return null;
        return TimeSpan.FromTicks((long)(time.Ticks * (double)Math.Max(0, total - processed) / items));
    }
}
