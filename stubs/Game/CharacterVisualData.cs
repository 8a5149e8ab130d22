// Stand-in for the game's CharacterVisualData: a character's look (gender, hair, head, skin) by index.
using System;

[Serializable]
public class CharacterVisualData
{
    public Character.Gender Gender = Character.Gender.Male;
    public int HairColorIndex;
    public int HairStyleIndex;
    public int HeadVariationIndex;
    public int SkinIndex;
}
