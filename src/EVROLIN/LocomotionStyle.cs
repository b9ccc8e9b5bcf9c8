namespace EVROLIN
{
    /// <summary>
    /// Walk is the first member, so it is the value an unset LocomotionStyle field holds.
    /// </summary>
    public enum LocomotionStyle
    {
        Walk,   // the default: path following on the ground
        Fly,
        Teleport
    }
}
