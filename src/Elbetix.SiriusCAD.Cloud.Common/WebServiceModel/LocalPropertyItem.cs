namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Значение свойства на одном из языков.
    /// </summary>
    public class LocalPropertyItem : LocalStringItem
    {
        public string PropertyKey { get; set; }
    }
}
