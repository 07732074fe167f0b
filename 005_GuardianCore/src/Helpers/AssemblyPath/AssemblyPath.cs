/*
 * Returns the entry assembly's folder, or an empty string when its location has no directory part.
 */
using System.Reflection;

namespace Guardian.Core.Helpers.AssemblyPath {
    public class AssemblyPath : IAssemblyPath {
        public string GetAssemblyDirectoryPath() {
            return System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location) ?? "";
        }
    }
}
