/*
 * Parses the invoke XML that the movie sends into a command name and a list of argument texts.
 * Each child of arguments becomes its text Value whatever its element name. Numbers arrive as
 * strings, and with no arguments element Args is empty.
 */
namespace FlashHelper
{
    using System.Collections;
    using System.Xml.Linq;

    /// <summary>
    /// A call from the movie through ExternalInterface:
    /// &lt;invoke name="X" returntype="xml"&gt;&lt;arguments&gt;&lt;string&gt;…&lt;/string&gt;…&lt;/arguments&gt;&lt;/invoke&gt;
    /// </summary>
    public class FlashCall
    {
        public FlashCall(string request)
        {
            XElement invoke = XElement.Parse(request);
            // A missing name attribute gives null rather than an exception.
            CommandName = (string)invoke.Attribute("name");
            Args = new ArrayList();
            XElement arguments = invoke.Element("arguments");
            if (arguments != null)
            {
                foreach (XElement argument in arguments.Elements())
                {
                    Args.Add(argument.Value);
                }
            }
        }

        public string CommandName { get; private set; }

        public ArrayList Args { get; private set; }
    }
}
