/*
 * Tracks one drop through armed, started and attempted flags, so each death yields at most one
 * begin and one commit. Cancel is permanent and blocks every later step.
 */
namespace CodexGolemExterno {
    public sealed class DeathDropGate {
        private bool _armed;
        private bool _started;
        private bool _cancelled;
        private bool _attempted;
        public bool Pending { get { return _started && !_cancelled && !_attempted; } }
        /// <summary>
        /// Arming only works before start and before cancel. A body that is dead when armed never
        /// arms, so TryBegin then always fails.
        /// </summary>
        public void Arm(bool alive) { if (!_cancelled && !_started) _armed = alive; }
        public bool TryBegin(bool dead, bool authority, bool ready) {
            if (!_armed || _started || _cancelled || !dead || !authority || !ready) return false;
            _started = true; return true;
        }
        public bool TryCommit(bool dead, bool authority, bool ready) {
            // Needs a begun, uncancelled, uncommitted drop. Success ends Pending for good.
            if (!Pending || !dead || !authority || !ready) return false;
            _attempted = true; return true;
        }
        public void Cancel() { _cancelled = true; }
    }
}
