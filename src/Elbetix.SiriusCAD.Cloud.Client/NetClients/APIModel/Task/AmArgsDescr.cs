using System.Threading.Tasks;

namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
    /// <summary>
    /// Описание аргументов для типа задачи для входных и выходных переменных.
    /// </summary>
    public enum AmArgsDescr
    {
        /// <summary>
        /// This is the first member, value 0, so it is the default for an unset field.
        /// </summary>
        empty,

        /// <summary>
        /// Название элемента
        /// </summary>
        elementName,

        /// <summary>
        /// Название элемента и название входа
        /// </summary>
        elementNameAndInputName,

        /// <summary>
        /// Название элемента и название выхода
        /// </summary>
        elementNameAndOutputName,

        /// <summary>
        /// Название элемента и массив идентификаторов
        /// </summary>
        elementNameAndIdArray,
    }
}
