/*
 * Stand-in for CasualtiesMP, the multiplayer mod CasPrepared depends on. src/ names only its
 * namespaces, so each holds one marker type.
 */
namespace CasualtiesMP { public static class ModInfo { public const string GUID = "CasualtiesMP"; } }
namespace CasualtiesMP.Content { public static class Marker { } }
namespace CasualtiesMP.UI { public static class Marker { } }
