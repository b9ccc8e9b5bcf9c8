/*
 * Immutable flag set held by reference, so equal flags in separate containers stay distinct.
 */
using System;
using UnityEngine;
using Helpers;

namespace EVROLIN.Navigation
{
    public class CellFlagsContainer
    {
        public readonly CellFlags Flags;

        public CellFlagsContainer(CellFlags flags)
        {
            Flags = flags;
        }
    }
}
