// The platform's namespaces that the project imports without using a type of them: each holds a
// marker, so that its using directive compiles.
namespace Cloud.Public.Domain { internal static class Marker { } }
namespace Cloud.Public.BusinessLogic.store { internal static class Marker { } }
namespace Cloud.Public.Domain.business { internal static class Marker { } }
