/*
 * Defines an internal enumeration with two values, Summon and Dismiss.
 */
namespace CodexSalaPretoTeste
{
	internal enum ArenaDialogueCommand { Summon, Dismiss }
}
