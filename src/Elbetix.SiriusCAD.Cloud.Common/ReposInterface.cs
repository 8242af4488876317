namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Вид каталога: каталог единиц, каталог шаблонов ФБ, каталог шаблонов LN.
    /// </summary>
    public enum ReposInterface
    {
        CDU = 0,
        FBCodedTemplate = 1,
        LNTemplate = 2
    }
}
