/*
 * Shared wire types: login credentials with an optional duration, and the localized string item
 * used by resource arrays across the API model.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel
{
  public class AmCredentials
  {
    public string login { get; set; }
    public string password { get; set; }
    public int? duration { get; set; }
  }

  public class AmLocalStringItem
  {
    public int? id { get; set; }
    public string lang { get; set; }
    public string value { get; set; }
    public int? recVersion { get; set; }
  }
}
