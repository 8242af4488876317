/*
 * Wire result of creating a task: its new id, its state and a verifyClientAsk string.
 */
namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
  public class AmCreateResult
  {
    public int id { get; set; }
    public AmState state { get; set; }
    public string verifyClientAsk { get; set; }
  }
}
