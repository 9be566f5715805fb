namespace Valdazo.Services.Upload;

/// <summary>
/// Grants the transfer slots in arrival order. A plain semaphore offers no order at all, so with
/// five uploads and two slots two late arrivals could take both over and the rest restart from
/// nothing on every completion.
/// </summary>
/// <remarks>
/// The capacity is read at each grant, so changing the destination limit takes effect the next time
/// a slot comes free rather than cutting off a transfer in progress.
/// </remarks>
public sealed class FairTransferGate
{
    private readonly object _lock = new();
    private readonly LinkedList<Waiter> _waiters = new();
    private int _inUse;
    private System.Func<int> _capacity;

    public FairTransferGate(System.Func<int> capacity)
    {
        this._capacity = capacity;
    }

    /// <summary>How many slots are in use. Test surface and diagnostics only.</summary>
    public int InUse
    {
        get
        {
            lock (_lock)
            {
                return _inUse;
            }
        }
    }

    /// <summary>How many acquirers are queued. Test surface and diagnostics only.</summary>
    internal int Waiting
    {
        get
        {
            lock (_lock)
            {
                return _waiters.Count;
            }
        }
    }

    /// <summary>Completes when a slot is granted, in the order asked for.</summary>
    /// <remarks>
    /// Cancelling it before a slot is granted takes the request out of the queue. A
    /// grant that lands after the token fires forwards it to the requester, which then releases the
    /// slot through the normal failure path.
    /// </remarks>
    public Task<IDisposable> AcquireAsync(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled<IDisposable>(ct);
        }

        var waiter = new Waiter();
        LinkedListNode<Waiter> node;

        lock (_lock)
        {
            node = _waiters.AddLast(waiter);
            GrantWhileFree();
        }

        // Granted at once, or the token can never fire, so no cancellation registration is needed.
        if (waiter.Source.Task.IsCompleted || !ct.CanBeCanceled)
        {
            return waiter.Source.Task;
        }

        // Registering outside the lock: if the token has already fired, the callback runs here and
        // takes the lock itself.
        var registration = ct.Register(() => Cancel(node, ct));
        bool attached;
        lock (_lock)
        {
            // A node no longer in the list was granted or cancelled between the two locks. Its
            // registration is then disposed instead of being kept.
            attached = node.List is not null;
            if (attached)
            {
                waiter.Registration = registration;
            }
        }

        if (!attached)
        {
            registration.Dispose();
        }

        return waiter.Source.Task;
    }

    void Cancel(LinkedListNode<Waiter> node, CancellationToken ct)
    {
        lock (_lock)
        {
            // A grant and a cancel can race. Whichever removes the node first decides the outcome,
            // so a waiter is never both granted and cancelled.
            if (node.List is null)
            {
                return; // already granted or cancelled
            }

            _waiters.Remove(node);
            node.Value.Source.TrySetCanceled(ct);
        }
    }

    /// <summary>Re-reads the capacity, for a limit changed while slots are free.</summary>
    public void CapacityChanged()
    {
        lock (_lock)
        {
            GrantWhileFree();
        }
    }

    void Release()
    {
        lock (_lock)
        {
            // Frees the slot, then hands it straight to the oldest waiter if the capacity allows.
            _inUse--;
            GrantWhileFree();
        }
    }

    /// <summary>
    /// Completions run off the gate's lock: a continuation's schedule can throw once its queue has
    /// stopped, and that must not land inside the lock and strand every other waiter.
    /// </summary>
    void GrantWhileFree()
    {
        // A capacity of zero or less still lets one transfer through. For example, with the limit
        // at 0 and 3 waiting, one is granted and two stay queued. If the limit falls below the
        // number in use, running leases are kept and new grants wait until enough are released.
        while (_waiters.First is { } node && _inUse < Math.Max(1, _capacity()))
        {
            // The head is always served first, which keeps grants in arrival order.
            _waiters.RemoveFirst();
            _inUse++;
            // Dropped before completing so the token firing later cannot cancel a request that has
            // already been granted. For a waiter that never registered, this does nothing.
            node.Value.Registration.Unregister();
            node.Value.Source.TrySetResult(new Lease(this));
        }
    }

    sealed class Waiter
    {
        /// <summary>
        /// Continuations run asynchronously, so completing a waiter inside the lock does not run
        /// the acquirer's code while the lock is held.
        /// </summary>
        public TaskCompletionSource<IDisposable> Source { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public CancellationTokenRegistration Registration { get; set; }
    }

    sealed class Lease(FairTransferGate gate) : IDisposable
    {
        int _released;

        public void Dispose()
        {
            // Disposing more than once releases the slot only once, so a double dispose cannot
            // push the in-use count below what is actually held.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
