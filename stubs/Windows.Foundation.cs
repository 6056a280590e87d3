// Stand-in for the Windows Runtime's Windows.Foundation types that the library uses, which this
// machine lacks: the event handler type of the Store's events, and the API presence check.
using System;
using System.Linq;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        // True when a loaded assembly has the named type, and the type has that method.
        public static bool IsMethodPresent(string typeName, string methodName)
        {
            // Searches loaded assemblies, not Windows Runtime metadata.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(typeName))
                .Any(type => type != null && type.GetMethods().Any(method => method.Name == methodName));
        }
    }
}
