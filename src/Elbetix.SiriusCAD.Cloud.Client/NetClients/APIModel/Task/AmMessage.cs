/*
 * Serializes a task message to and from XML attributes plus an optional args child element.
 * FromXML reads the argument list only when argsDescr is not empty. ToXML writes it whenever args
 * is non-null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;


namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
  public class AmMessage
  {
    public int id { get; set; }
    public int code { get; set; }
    public AmArgsDescr argsDescr { get; set; }
    public string text { get; set; }
    public List<string> args { get; set; }

    public void FromXML(XElement element)
    {
      if (element == null)
        throw new ArgumentNullException(nameof(element));

      try
      {
        id = (int)element.Attribute("id");
        code = (int)element.Attribute("code");
        text = (string)element.Attribute("text");

        // argsDescr is matched case-insensitively by enum name. A missing or unknown value throws,
        // and the catch wraps it as ArgumentException.
        argsDescr = (AmArgsDescr)Enum.Parse(typeof(AmArgsDescr), element.Attribute("argsDescr").Value, true);

        if (argsDescr != AmArgsDescr.empty)
        {
          args = new List<string>();
          // When argsDescr is not empty, an args element is required: without one, elArgs is null
          // and the loop throws, again wrapped as ArgumentException. When argsDescr is empty, args
          // is left unset.
          XElement elArgs = element.Element("args");
          foreach (XElement elArg in elArgs.Elements("arg"))
          {
            args.Add(elArg.Value);
          }
        }
      }
      catch (Exception e)
      {
        throw new ArgumentException("AmResult FromXML parse error", e);
      }
    }

    public void ToXML(XElement element)
    {
      if (element == null)
        throw new ArgumentNullException(nameof(element));

      // Add ignores null content, so a null text simply leaves out the attribute. argsDescr is
      // written as the enum name, which FromXML parses back.
      element.Add(new XAttribute("id", id),
                  new XAttribute("code", code),
                  text != null ? new XAttribute("text", text) : null,
                  new XAttribute("argsDescr", argsDescr));

      if (args != null)
      {
        XElement elArgs = new XElement("args");
        foreach (string arg in args)
        {
          XElement el = new XElement("arg");
          // Each argument becomes the text of its own arg element, in list order.
          el.SetValue(arg);
          elArgs.Add(el);
        }

        element.Add(elArgs);
      }
    }
  }
}
