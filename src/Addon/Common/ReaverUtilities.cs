/*
 * Flattens device trees and property trees into lists in depth-first pre-order. Each node comes
 * before all of its descendants, and the children are visited in their stored order.
 */
using System;
using System.Linq;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using FSharp.Data;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class ReaverUtilities
    {
        /// <summary>
        /// Recurses into one child device so that Collect can concatenate the flattened list of
        /// every child.
        /// </summary>
        [Serializable]
        internal sealed class CollectDeviceChildren : FSharpFunc<DeviceV1, FSharpList<DeviceV1>>
        {
            internal CollectDeviceChildren()
            {
            }

            public override FSharpList<DeviceV1> Invoke(DeviceV1 child)
            {
                return flattenDeviceTree(child);
            }
        }

        /// <summary>
        /// Recurses into one child property in the same way, for flattenPropertyTree.
        /// </summary>
        [Serializable]
        internal sealed class CollectPropertyChildren : FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>>
        {
            internal CollectPropertyChildren()
            {
            }

            public override FSharpList<DevicePropertyV1> Invoke(DevicePropertyV1 child)
            {
                return flattenPropertyTree(child);
            }
        }
        
        /// <summary>
        /// For device A with children B (which has child D) and C, the result is [A; B; D; C]. A
        /// device with no children gives a one-element list, and the recursion goes as deep as the
        /// tree.
        /// </summary>
        public static FSharpList<DeviceV1> flattenDeviceTree(DeviceV1 device)
        {
            return FSharpList<DeviceV1>.Cons(device, SeqModule.ToList<DeviceV1>(SeqModule.Collect<DeviceV1, FSharpList<DeviceV1>, DeviceV1>(new CollectDeviceChildren(), device.children)));
        }

        /// <summary>
        /// Uses the same pre-order as flattenDeviceTree, but follows each property's properties
        /// collection instead of children.
        /// </summary>
        public static FSharpList<DevicePropertyV1> flattenPropertyTree(DevicePropertyV1 property)
        {
            return FSharpList<DevicePropertyV1>.Cons(property, SeqModule.ToList<DevicePropertyV1>(SeqModule.Collect<DevicePropertyV1, FSharpList<DevicePropertyV1>, DevicePropertyV1>(new CollectPropertyChildren(), property.properties)));
        }
    }
}
