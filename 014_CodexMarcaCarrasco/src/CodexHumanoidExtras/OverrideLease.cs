/*
 * Applies a run of indexed overrides in order and undoes them in reverse. It counts how far it
 * got, so a partial Acquire or a failed undo can be finished by calling Release again.
 */
using System;
using System.Collections.Generic;

namespace CodexHumanoidExtras
{
    /// <summary>Idempotent restoration of a complete external species.</summary>
    internal sealed class OverrideLease
    {
        private readonly Action<int, bool> _apply;
        private int _attempted;
        internal bool Active => _attempted > 0;
        internal OverrideLease(Action<int, bool> apply) => _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        internal void Acquire(int count)
        {
            if (Active || count < 1) throw new InvalidOperationException("Invalid override lease");
            // _attempted is raised before each apply, so an index that throws partway through is
            // still undone.
            try { for (var i = 0; i < count; i++) { _attempted = i + 1; _apply(i, true); } }
            catch (Exception acquireFailure)
            {
                try { Release(); }
                catch (Exception releaseFailure) { throw new AggregateException(acquireFailure, releaseFailure); }
                throw;
            }
        }
        internal void Release()
        {
            var errors = new List<Exception>(); var retained = 0;
            // Failed indices stay counted. If index 1 of 3 fails, retained becomes 2 and Active
            // stays true, so the next Release retries indices 1 and 0.
            for (var i = _attempted - 1; i >= 0; i--) { try { _apply(i, false); } catch (Exception ex) { retained = Math.Max(retained, i + 1); errors.Add(ex); } }
            _attempted = retained;
            if (errors.Count > 0) throw new AggregateException("Override restoration failed", errors);
        }
    }
}
