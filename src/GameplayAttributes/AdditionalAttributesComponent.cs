/*
 * Holds a designer-edited list of extra attribute configs on a GameObject and exposes that list
 * read-only.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameplayAttributes
{
    public class AdditionalAttributesComponent : MonoBehaviour
    {
        [SerializeField]
        private List<AttributesComponent.AttributeConfig> attributes;

        public List<AttributesComponent.AttributeConfig> Attributes => attributes;
    }
}
