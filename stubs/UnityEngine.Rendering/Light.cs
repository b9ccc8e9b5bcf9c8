// Stand-in for UnityEngine's Light: the game only turns lights on and off (Behaviour.enabled).
namespace UnityEngine
{
    public class Light : Behaviour { }
}
