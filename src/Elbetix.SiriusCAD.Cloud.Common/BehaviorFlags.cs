using System;

namespace Elbetix.SiriusCAD.Cloud.Common
{
    /// <summary>
    /// Флаги поведения объекта.
    /// </summary>
    [Flags]
    public enum BehaviorFlags
    {
        None = 0
    }
}
