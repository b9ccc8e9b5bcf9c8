/*
 * Base for item effects. The public ApplyEffect and PrepareSmartString forward to protected
 * virtual hooks that subclasses override. By default, applying finishes at once and preparing the
 * string adds nothing.
 */
using System.Collections;
using EVROLIN.Utils;
using UnityEngine.Localization;

namespace EVROLIN.Inventory.ItemEffect
{
    [System.Serializable]
    public abstract class ItemEffectBase
    {
        public IEnumerator ApplyEffect(ItemEffectContext effectContext)
        {
            // Yielding the hook's enumerator makes a Unity coroutine run it as a nested coroutine
            // and wait for it to finish.
            yield return OnApplyEffect(effectContext);
        }

        public void PrepareSmartString(LocalizedString smartString, ItemEffectContext effectContext)
        {
            OnPrepareSmartString(smartString, effectContext);
        }
        
        protected virtual IEnumerator OnApplyEffect(ItemEffectContext effectContext)
        {
            yield break;
        }

        protected virtual void OnPrepareSmartString(LocalizedString smartString, ItemEffectContext effectContext)
        {
            
        }
    }
}
