/*
 * Forwards a byte count only when it is strictly greater than the last one forwarded. For example,
 * reports of 100, 80 and 150 reach the target as 100 and 150. The lock makes the check and the
 * forward one step across threads.
 */
namespace Valdazo.Services.Upload;

/// <summary>
/// Keeps a transfer's reported bytes non-decreasing and stops reporting once closed.
/// </summary>
internal sealed class MonotonicProgressReporter
{
    private readonly IProgress<long> _target;
    private readonly object _gate = new();
    private long _reported;
    private bool _closed;

    public MonotonicProgressReporter(IProgress<long> progress)
    {
        _target = progress;
    }

    public void Report(long bytes)
    {
        lock (_gate)
        {
            if (_closed || bytes <= _reported)
            {
                return;
            }

            _reported = bytes;
            _target.Report(bytes);
        }
    }

    public void Complete(long length)
    {
        // Close runs after this Report, so the final length is forwarded before later reports are
        // ignored.
        Report(length);
        Close();
    }

    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
        }
    }
}
