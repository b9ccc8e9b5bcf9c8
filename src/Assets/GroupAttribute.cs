using UnityEngine;

// Shows the field under a named group in the inspector.
public class GroupAttribute : PropertyAttribute
{
    public readonly string name;

    public GroupAttribute(string name)
    {
        this.name = name;
    }
}
