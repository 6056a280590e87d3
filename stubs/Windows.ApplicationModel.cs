// Stand-in for the Windows Runtime's Windows.ApplicationModel.Package, which this machine lacks:
// the name and version of the running program, read from its entry assembly.
using System.Reflection;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        readonly AssemblyName name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();

        /// <summary>
        /// Never throws when unpackaged, unlike the real Package.
        /// </summary>
        public static Package Current { get; } = new Package();

        public string DisplayName
        {
            get { return name.Name; }
        }

        public PackageId Id
        {
            get { return new PackageId { Version = name.Version }; }
        }
    }

    public sealed class PackageId
    {
        public System.Version Version { get; set; }
    }
}
