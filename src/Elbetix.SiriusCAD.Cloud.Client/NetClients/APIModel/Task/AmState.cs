namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
    /// <summary>
    /// Элемент рабочего потока.
    /// </summary>
    public enum AmState
    {
        /// <summary>
        /// Нет состояния.
        /// </summary>
        none,
        /// <summary>
        /// Задача поставлена и в ожидании входных данных.
        /// </summary>
        waitForInputData,
        /// <summary>
        /// Задача поставлена и в ожидании начала выполнения.
        /// </summary>
        pending,
        /// <summary>
        /// Задача выполняется.
        /// </summary>
        inProgress,
        /// <summary>
        /// Задача успешно выполнена.
        /// </summary>
        done,

    }
}
