/*
 * Declares a MonoBehaviour component for the world map with no fields or methods of its own.
 */
using System;
using Helpers;
using UnityEngine;
using Random = Helpers.Random;

namespace EVROLIN.WorldMap
{
    public class AssetCreationWizard : MonoBehaviour
    {
        
    }
}
