/*
 * Turns the untyped OnOpen into a typed Open. Parameters of another type, or none, reach Open as
 * null through the as cast.
 */
using UnityEngine;

namespace GameUI
{
    public abstract class PopupWithParameters<T> : Popup where T : PopupParameters
    {
        public abstract void Open(GameObject parent, T popupParameters);

        protected override void OnOpen(GameObject origin, PopupParameters parameters)
        {
            Open(origin, parameters as T);
        }
    }
}
