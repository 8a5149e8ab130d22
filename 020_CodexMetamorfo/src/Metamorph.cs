/*
 * Named values for the alternate forms and for two surface choices.
 */
namespace CodexMetamorfo
{
    public enum FormKind{Human=0,Troll=1,Giant=2,Wolf=3,Raven=4}

    enum ThoughtSurface{Skin=0,Hair=1}
}
