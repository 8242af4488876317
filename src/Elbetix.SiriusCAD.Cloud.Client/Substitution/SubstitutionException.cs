using System;

namespace Elbetix.SiriusCAD.Cloud.Client.Substitution
{
    /// <summary>
    /// Error of the design substitution: the substitution file or the data of a Fake client is not valid.
    /// </summary>
    public class SubstitutionException : Exception
    {
        public SubstitutionException(string message)
            : base(message)
        {
        }

        public SubstitutionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
