/*
 * Declares what a user of an interaction exposes: its character, its progress state, a capability
 * check, cancellation and state updates.
 */
namespace EVROLIN.GPE
{
    public enum UserState
    {
        None,
        Going,
        InPosition,
        Using
    }

    public interface IInteractionUser
    {
        ICharacter Character { get; }
        UserState UserState { get; }
        bool CanUseInteraction(InteractionComponent interactionComponent);
        void CancelInteraction();
        void SetUserState(InteractionComponent interaction, UserState newState);
    }
}
