using System;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    /// <summary>
    /// Allows special folder lookup to be replaced, for example in tests.
    /// </summary>
    public interface IEnvironmentWrapper
    {
        /// <summary>
        /// Gets the path of the given special folder.
        /// </summary>
        /// <param name="name">The special folder.</param>
        /// <returns>The folder path.</returns>
        string GetEnvironmentSpecialFolder(Environment.SpecialFolder name);
    }
}
