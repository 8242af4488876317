namespace Elbetix.SiriusCAD.Cloud.Client.NetClients.APIModel.Task
{
    /// <summary>
    /// Элемент рабочего потока, шаг.
    /// </summary>
    public enum AmWorkflowStep
    {
        /// <summary>
        /// Нет состояния.
        /// </summary>
        none,

        /// <summary>
        /// Numeric values follow declaration order, so inserting a step shifts those after it.
        /// </summary>
        verifyLNProject,

        createCDU,
    }


}
