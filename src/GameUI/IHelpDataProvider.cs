/*
 * Implementers add their own help entries to the collection passed in.
 */
using EVROLIN.GameUI;

namespace GameUI
{
    public interface IHelpDataProvider
    {
        void CollectHelpData(HelpDataCollection helpDatas);
    }
}
