// Stand-in for the game's Punk network helper: named by the code (a using alias) but never called.
public static class Punk
{
}
