// Stand-in for SharePoint: namespaces that the solutions name in using lines but take nothing from,
// one empty type each so that those lines compile.
namespace Microsoft.SharePoint.Security { public static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Utilities { public static class NamespaceMarker { } }
namespace Microsoft.SharePoint.Workflow { public static class NamespaceMarker { } }
namespace Microsoft.SharePoint.WebPartPages { public static class NamespaceMarker { } }
namespace Microsoft.SharePoint.StsAdmin { public static class NamespaceMarker { } }
#if !NETFRAMEWORK
namespace Microsoft.SharePoint.WebControls { public static class NamespaceMarker { } }
#endif
