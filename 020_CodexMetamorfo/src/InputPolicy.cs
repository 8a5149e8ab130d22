/*
 * Beast controls take input only in troll, wolf or raven form, for the local ready player, with no
 * pause, menu, dialogue, typing, casting or input lock.
 */
namespace CodexMetamorfo
{
public static class InputPolicy
{
    public static bool Capture(FormKind kind, bool local, bool ready, bool paused, bool menu, bool dialogue, bool typing, bool casting, bool inputLocked)
    {
        return (kind == FormKind.Troll || kind == FormKind.Wolf || kind == FormKind.Raven)
            && local && ready && !paused && !menu && !dialogue && !typing && !casting && !inputLocked;
    }
}
}
