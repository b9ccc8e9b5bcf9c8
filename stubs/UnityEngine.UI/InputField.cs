// Stand-in for Unity's UI module (UnityEngine.UI): the legacy InputField, only looked up as a component.
namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
    }
}
