namespace Elbetix.SiriusCAD.Cloud.Common.WebServiceModel
{
    /// <summary>
    /// Строка на одном из языков.
    /// </summary>
    public class LocalStringItem
    {
        public int? Id { get; set; }

        public string Lang { get; set; }

        public string Value { get; set; }

        public int? RecVersion { get; set; }
    }
}
