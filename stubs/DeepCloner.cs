// Stand-in for DeepCloner.Core, which NuGet does not serve: hands on to the served DeepCloner package.
using Force.DeepCloner;

namespace DeepCloner.Core;

public static class DeepClonerExtensions
{
    public static T DeepClone<T>(this T obj) => Force.DeepCloner.DeepClonerExtensions.DeepClone(obj);
}
