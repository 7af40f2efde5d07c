// UI/FairgroundManagerMenu.18.cs and Core/GuildCommunityManager.cs import these namespaces but use nothing
// in them. A namespace exists in C# only through a type, so each holds one empty marker.
namespace JalsaVel.Achievements { internal static class NamespaceMarker { } }
namespace JalsaVel.Challenges { internal static class NamespaceMarker { } }
namespace JalsaVel.Security { internal static class NamespaceMarker { } }
namespace JalsaVel.Data { internal static class NamespaceMarker { } }
