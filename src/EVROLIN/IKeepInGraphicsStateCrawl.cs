namespace EVROLIN
{
    // Marks a component that the GraphicsStatePrefabCrawler keeps when it strips the non-visual components of a prefab.
    public interface IKeepInGraphicsStateCrawl
    {
    }
}
