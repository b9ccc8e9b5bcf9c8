/*
 * Character-side half of an interaction: it holds which InteractionComponent the character is
 * engaged with and its progress state. While the character waits in position or uses the object,
 * Update turns it toward that object. InteractionComponent drives the states through SetUserState.
 */
using UnityEngine;
using UnityEngine.Events;

namespace EVROLIN.GPE
{
    public class InteractionUser : MonoBehaviour, IInteractionUser
    {
        private Character character;
        private InteractionComponent currentInteraction;

        private LocomotionComponent locomotionComponent;
        private UserState userState;

        public ICharacter Character => character;
        public UserState UserState => userState;
        public InteractionComponent CurrentInteraction => currentInteraction;

        private void Awake()
        {
            character = GetComponent<Character>();
            locomotionComponent = GetComponent<LocomotionComponent>();
        }

        public bool CanUseInteraction(InteractionComponent interactionComponent)
        {
            return true;
        }

        /// <summary>
        /// Does nothing when no interaction is held.
        /// </summary>
        public void CancelInteraction()
        {
            if (currentInteraction != null)
            {
                currentInteraction.CancelInteraction(this);
                userState = UserState.None;
            }
        }

        /// <summary>
        /// Switching to a different interaction first cancels the old one, which calls back
        /// SetUserState(old, None) and clears the fields before the new values are written. Any
        /// None state detaches the character from its interaction.
        /// </summary>
        public void SetUserState(InteractionComponent interaction, UserState newState)
        {
            if (interaction != currentInteraction && currentInteraction)
            {
                currentInteraction.CancelInteraction(this);
            }

            currentInteraction = newState != UserState.None ? interaction : null;
            userState = newState;
        }

        private void Update()
        {
            if (currentInteraction)
            {
                if (userState == UserState.InPosition || userState == UserState.Using)
                {
                    if (locomotionComponent)
                    {
                        locomotionComponent.RotateToward(currentInteraction.transform.position);
                    }
                }
            }
        }
    }
}
