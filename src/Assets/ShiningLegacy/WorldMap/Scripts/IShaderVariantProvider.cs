using System;
using UnityEngine;

namespace EVROLIN
{
    // An asset that can list the shader variants its content needs.
    public interface IShaderVariantProvider
    {
        void CollectShaderVariants(Action<ShaderVariantCollection.ShaderVariant> callback);
    }
}
