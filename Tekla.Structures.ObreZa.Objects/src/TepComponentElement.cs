using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Abstract base class for TEP component elements.
    /// </summary>
    public abstract class TepComponentElement : TepObject, IComponentElement
    {
        /// <summary>
        /// Returns whether installing this element succeeded.
        /// </summary>
        public abstract bool Install(TepInstaller unpacker);

        protected TepComponentElement(string objectId) : base(objectId)
        {
        }
    }
}
