/*
 * Stand-in for the CMS host's shell module options (not served here): the protected modules that
 * the host serves under /modules/{Name}.
 */
using EPiServer.Shell.Modules.Internal;

namespace EPiServer.Shell.Modules
{
    public class ProtectedModuleOptions
    {
        public List<ModuleDetails> Items { get; } = new();
    }
}

namespace EPiServer.Shell.Modules.Internal
{
    public class ModuleDetails
    {
        public string Name { get; set; } = string.Empty;
    }
}
