/*
 * Lets a death drop start at most once and be carried out at most once. Arm records whether the
 * owner is alive; TryBegin needs that armed state plus death, authority and readiness; TryCommit
 * then succeeds once while the drop is pending. Cancel blocks both for good.
 */
namespace CodexGolemExterno
{
    public sealed class DeathDropGate
    {
        bool _armed, _started, _cancelled, _attempted;
        public bool Pending => _started && !_cancelled && !_attempted;
        public void Arm(bool alive)
        {
            // Arming is frozen once the drop has started or been cancelled.
            if (!_cancelled && !_started) _armed = alive;
        }
        public bool TryBegin(bool dead, bool authority, bool ready)
        {
            if (!_armed || _started || _cancelled || !dead || !authority || !ready)
                return false;
            _started = true;
            return true;
        }
        public bool TryCommit(bool dead, bool authority, bool ready)
        {
            if (!Pending || !dead || !authority || !ready) return false;
            _attempted = true;
            return true;
        }
        public void Cancel() => _cancelled = true;
    }
}
