/*
 * Describes one data item as XML attributes. FromXML reads the attributes into the fields, and
 * ToXML appends them to a given element.
 */
using System;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
  public class AmDataItemDescriptor
  {
    public int id { get; set; }
    public string name { get; set; }
    public string fileName { get; set; }
    public string fileDir { get; set; }

    public void FromXML(XElement element)
    {
      if (element == null)
        throw new ArgumentNullException(nameof(element));

      try
      {
        // A missing id attribute makes the int conversion throw, and the catch wraps that in
        // ArgumentException. A missing string attribute just yields null.
        id = (int)element.Attribute("id");
        name = (string)element.Attribute("name");
        fileName = element.Attribute("fileName") != null ? (string)element.Attribute("fileName") : null;
        fileDir = element.Attribute("fileDir") != null ? (string)element.Attribute("fileDir") : null;
      }
      catch (Exception e)
      {
        throw new ArgumentException("Company FromXML parse error", e);
      }
    }

    public void ToXML(XElement element)
    {
      if (element == null)
        throw new ArgumentNullException(nameof(element));

      // A null name is written as an empty string, so it reads back as "" after a round trip. Null
      // fileName and fileDir are omitted and read back as null.
      element.Add(new XAttribute("id", id),
                  new XAttribute("name", name ?? ""));

      if (fileName != null)
        element.Add(new XAttribute("fileName", fileName));

      if (fileDir != null)
        element.Add(new XAttribute("fileDir", fileDir));
    }
  }
}
