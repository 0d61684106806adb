/*
 * Offers a static message sink whose body does nothing with the message.
 */
using System.Xml.Serialization;
namespace Selmetra.Thermography.IRAccess
{
    public class Logger
    {
        public static void writeMessage(string message)
            {
            }
    }
} // End of namespace
