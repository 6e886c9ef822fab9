/*
 * Binds the XV8 ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardXV8 : GrimdarkCard
{
    internal override Ability Ability => Ability.XV8;
}
