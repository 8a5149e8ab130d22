/*
 * Applies a numbered series of reversible changes through one callback, apply(i, true) to set and
 * apply(i, false) to undo. Acquire runs entries 0 to count-1 and undoes them on any failure;
 * Release undoes in reverse order and continues past failures.
 */
using System;
using System.Collections.Generic;

namespace CodexHumanoidExtras
{
    /// <summary>
    /// Attempts every SideLoader mutation before success and releases in reverse order.
    /// </summary>
    internal sealed class OverrideLease
    {
        readonly Action<int, bool> _apply;
        int _attempted;

        internal bool Active { get { return _attempted > 0; } }

        internal OverrideLease(Action<int, bool> apply)
        {
            if (apply == null) throw new ArgumentNullException("apply");
            _apply = apply;
        }

        internal void Acquire(int count)
        {
            if (Active || count < 1) throw new InvalidOperationException("Invalid override lease");
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Counted before the call so a throwing entry is itself undone in the
                    // rollback.
                    _attempted = i + 1;
                    _apply(i, true);
                }
            }
            catch (Exception error)
            {
                // If the rollback also fails, both errors surface in one AggregateException;
                // otherwise the original error is rethrown.
                try { Release(); }
                catch (Exception cleanup) { throw new AggregateException(error, cleanup); }
                throw;
            }
        }

        internal void Release()
        {
            var failures = new List<Exception>();
            int safeCount = 0;
            for (int i = _attempted - 1; i >= 0; i--)
            {
                try { _apply(i, false); }
                catch (Exception error)
                {
                    // Failure of entry N must still leave earlier entries in a recoverable retry state.
                    safeCount = Math.Max(safeCount, i + 1);
                    failures.Add(error);
                }
            }
            // After failures the count becomes the highest failed index plus one: failing at index
            // 2 of 5 leaves 3, so a later Release retries 2, 1, 0 and Active stays true.
            _attempted = safeCount;
            if (failures.Count > 0) throw new AggregateException("Override restoration failed", failures);
        }
    }
}
