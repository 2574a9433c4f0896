// Stand-in for namespaces of the maker's wDevicePortable library that the converter imports but uses nothing from.
// A namespace is only visible to another assembly through a type in it, hence one internal marker each.
namespace wDevicePortable.Driver.Value { internal static class NamespaceMarker { } }
namespace wDevicePortable.Driver.Interfaces { internal static class NamespaceMarker { } }
namespace wDevicePortable.PortInfoClasses { internal static class NamespaceMarker { } }
namespace wDevicePortable.Extensions { internal static class NamespaceMarker { } }
namespace wDevicePortable.PortDriver.AsciiProtocol { internal static class NamespaceMarker { } }
