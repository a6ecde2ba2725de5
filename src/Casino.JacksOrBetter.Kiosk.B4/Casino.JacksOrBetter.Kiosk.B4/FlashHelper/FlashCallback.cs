namespace FlashHelper
{
    using System.Collections;
    using System.Xml.Linq;

    /// <summary>
    /// A call of one of the movie's functions, written as ExternalInterface reads it, for CallFunction.
    /// </summary>
    public class FlashCallback
    {
        public FlashCallback(string name, ArrayList args)
        {
            var arguments = new XElement("arguments");
            foreach (object arg in args)
            {
                arguments.Add(new XElement("string", arg));
            }

            var invoke = new XElement("invoke", new XAttribute("name", name), new XAttribute("returntype", "xml"), arguments);
            CommandString = invoke.ToString(SaveOptions.DisableFormatting);
        }

        public string CommandString { get; private set; }
    }
}
