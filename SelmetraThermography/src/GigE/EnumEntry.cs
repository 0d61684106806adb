namespace Selmetra.Thermography.GigE
{
    /// <summary>
    /// One entry of an enumeration node (NodeType.EnumEntry), as IEnumerationNode.GetEntries lists
    /// them.
    /// </summary>
    public class EnumEntry
    {
    }
}
