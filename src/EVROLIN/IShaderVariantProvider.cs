namespace EVROLIN
{
    // An asset that can list the shader variants its content needs.
    public interface IShaderVariantProvider
    {
    }
}
