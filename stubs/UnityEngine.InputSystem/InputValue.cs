// Stand-in for Unity's Input System package: the value that PlayerInput sends with an On<Action>(InputValue) message.
namespace UnityEngine.InputSystem
{
    public class InputValue
    {
        private readonly object value;

        /// <summary>A value carrying <paramref name="value"/> (null: the action was released / cancelled).</summary>
        public InputValue(object value) { this.value = value; }

        public object Get() => value;

        public TValue Get<TValue>() => value is TValue typed ? typed : default;
    }
}
