// The DevExpress namespaces some screens import without using a type from them; each must exist.
namespace DevExpress.Blazor.Grid { internal static class NamespaceMarker { } }
namespace DevExpress.Data { internal static class NamespaceMarker { } }
namespace DevExpress.Data.Filtering { internal static class NamespaceMarker { } }
