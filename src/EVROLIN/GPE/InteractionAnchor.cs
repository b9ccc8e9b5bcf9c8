/*
 * Navigation anchor whose inherited static flag and blocking mode can be set by code.
 */
namespace EVROLIN.GPE
{
    public class InteractionAnchor : Navigation.NavigationAnchorComponent
    {
        public void Configure(bool staticAnchor, Navigation.NavigationAnchorComponentBase.BlockingMode blockingMode)
        {
            this.staticAnchor = staticAnchor;
            this.blockingMode = blockingMode;
        }
    }
}
