// The platform namespaces that the project's files import but whose types no job in this build
// uses: each holds a placeholder, so that the imports resolve.
namespace Cloud.DataService.BusinessLogic
{
    internal static class NamespacePlaceholder { }
}

namespace Cloud.Public.DataAccess.business
{
    internal static class NamespacePlaceholder { }
}
