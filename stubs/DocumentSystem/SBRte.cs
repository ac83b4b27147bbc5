// Stand-in for the document system's run-time types (a COM server on Windows that can't be had
// here). Only the members that Integration.GenerateQuoteDoc calls are present; nothing here is
// the document system's own code.
namespace SBRte
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// Base of the document system's objects; the code calls none of its members.
    /// </summary>
    public interface IObject
    {
    }

    /// <summary>
    /// Named parameter list of a script.
    /// </summary>
    public interface IList
    {
        void Add(string name, object value);
    }

    /// <summary>
    /// Stand-in parameter list: keeps each value under its name.
    /// </summary>
    public class ScriptParams : IList
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Add(string name, object value)
        {
            values[name] = value;
        }

        public string this[string name]
        {
            get
            {
                if (!values.TryGetValue(name, out var value))
                {
                    throw new InvalidOperationException($"Script parameter '{name}' is not set");
                }

                return Convert.ToString(value);
            }
        }
    }

    /// <summary>
    /// Stand-in script factory: hands out the scripts it knows by name; an unknown name fails.
    /// </summary>
    public class StandInScriptFactory
    {
        public IScript GetObjectByName(string name)
        {
            if (name == "CreateDocumentFromXML")
            {
                return new CreateDocumentFromXmlScript();
            }

            throw new ArgumentException($"Script '{name}' not found", nameof(name));
        }
    }

    /// <summary>
    /// Stand-in for the script "CreateDocumentFromXML": reads the macro XML at InputXMLFilePath
    /// (ROOT with Macro Name/Value pairs and Table/String rows) and writes a plain text document
    /// made from the template id and those values to OutputFilePath.
    /// </summary>
    public class CreateDocumentFromXmlScript : IScript
    {
        private readonly ScriptParams parameters = new ScriptParams();

        public IList Params => parameters;

        public object Execute()
        {
            var input = XDocument.Load(parameters["InputXMLFilePath"]);
            var text = new StringBuilder();
            text.AppendLine($"Template {parameters["TemplateID"]}");

            foreach (var node in input.Root.Elements())
            {
                if (node.Name == "Macro")
                {
                    text.AppendLine(MacroText(node));
                }
                else if (node.Name == "Table")
                {
                    foreach (var row in node.Elements("String"))
                    {
                        text.AppendLine(string.Join("; ", row.Elements("Macro").Select(MacroText)));
                    }
                }
            }

            File.WriteAllText(parameters["OutputFilePath"], text.ToString(), Encoding.UTF8);
            return null;
        }

        private static string MacroText(XElement macro)
        {
            return $"{(string)macro.Attribute("Name")}: {(string)macro.Attribute("Value")}";
        }
    }
}
