// Stand-in for Unity's job system (Unity.Jobs): the stand-in runs no jobs, so a handle is always complete.
namespace Unity.Jobs
{
    public struct JobHandle { }
}
