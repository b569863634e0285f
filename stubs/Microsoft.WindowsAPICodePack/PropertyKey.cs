// Stand-in for the Microsoft.WindowsAPICodePack.Shell package
// (Microsoft.WindowsAPICodePack.Shell.PropertySystem), which no registry here serves. The project
// imports this namespace but calls none of its members, so the stand-in holds only the key type
// that shell properties are addressed by.
namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    /// <summary>Identifies a shell property: a format id and a property id.</summary>
    public readonly struct PropertyKey
    {
        public PropertyKey(System.Guid formatId, int propertyId)
        {
            FormatId = formatId;
            PropertyId = propertyId;
        }

        public System.Guid FormatId { get; }

        public int PropertyId { get; }
    }
}
