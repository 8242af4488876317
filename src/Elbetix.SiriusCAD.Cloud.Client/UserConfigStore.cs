/*
 * Keeps a list of file-system CDU repository strings in a user XML file, as item elements in a
 * FileSysCDURepositories element under a UserConfigStore root. Instances come only from Create,
 * which loads at once; callers then edit the list and call Save. Save rewrites just that section
 * and leaves other elements untouched. Both Load and Save first create the folder and an empty
 * root file if they are missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Elbetix.SiriusCAD.Cloud.Client {
  public class UserConfigStore {
    static UserConfigStore()
    {
      // FilePath is a settable static, so changing it redirects every later Load and Save of every
      // instance.
      FilePath =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
          "Vendor", "SiriusCAD", "Cloud", "Client", "UserConfigStore.xml");
    }
    public static string FilePath { get; set; }

    public static UserConfigStore Create()
    {
      var ret = new UserConfigStore();
      ret.Load();
      return ret;
    }

    private readonly List<string> _fileSysCDURepositories = new List<string>();
    public List<string> FileSysCDURepositories
    {
      get
      {
        return _fileSysCDURepositories;
      }
    }

    private UserConfigStore()
    {
    }

    public void Load()
    {
      try
      {
        checkFile();
        var doc = XElement.Load(FilePath);
        var root = doc.Element("FileSysCDURepositories");
        if (root != null)
        {
          foreach (var item in root.Elements("item"))
          {
            // Load appends without clearing, so calling it again on the same instance duplicates
            // the entries already in the list.
            _fileSysCDURepositories.Add(item.Value);
          }
        }
      }
      catch (System.Exception ex)
      {
        // Any failure, including malformed XML, becomes an ApplicationException whose message
        // names the file, with the cause kept as InnerException.
        throw new System.ApplicationException(string.Format(MsgStrings.FileLoadError, FilePath), ex);
      }
    }

    public void Save()
    {
      try
      {
        checkFile();
        var doc = XElement.Load(FilePath);
        var root = doc.Element("FileSysCDURepositories");
        if (root == null)
        {
          root = new XElement("FileSysCDURepositories");
          doc.Add(root);
        }
        else
        {
          // RemoveAll drops the section's old items and attributes, so the file ends up holding
          // exactly the current list.
          root.RemoveAll();
        }
        foreach (var item in _fileSysCDURepositories)
        {
          var el = new XElement("item", item);
          root.Add(el);
        }
        doc.Save(FilePath);
      }
      catch (System.Exception ex)
      {
        throw new System.ApplicationException(string.Format(MsgStrings.FileSaveError, FilePath), ex);
      }
    }
    private void checkFile()
    {
      if (!Directory.Exists(Path.GetDirectoryName(FilePath)))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
      }
      if (!File.Exists(FilePath))
      {
        var doc = new XElement("UserConfigStore");
        doc.Save(FilePath);
      }
    }
  }
}
