/*
 * Wire snapshot of a task's progress: its state plus a list of message strings.
 */
using System.Collections.Generic;


namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
  public class AmProgress
  {
    public AmState state { get; set; }
    public List<string> messages { get; set; }
  }
}
