/*
 * Defines a GigE enumeration node that is read and written by string or integer value, and lists
 * its entries.
 */
using System.Collections.Generic;

namespace Selmetra.Thermography.GigE
{
    public interface IEnumerationNode
    {
        string GetStringValue();

        void SetStringValue(string value);

        long GetIntValue();

        void SetIntValue(long value);

        List<EnumEntry> GetEntries();
    }
}
