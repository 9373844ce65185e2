/*
 * Supplies ModuleInitializerAttribute, which marks a method to run automatically when its module
 * first loads.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
