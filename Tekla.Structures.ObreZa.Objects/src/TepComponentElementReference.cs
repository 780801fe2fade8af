using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Base class for members of components that are references to other objects (rather than being base data themselves) - e.g. files, shortcuts
    /// </summary>
    public abstract class TepComponentElementReference : IComponentElement
    {
        public TepObjectId ReferencedObjectId { get; private set; }

        public abstract bool Install(TepInstaller unpacker);

        /// <summary>
        /// The string is stored through TepObjectId's conversion from string.
        /// </summary>
        protected TepComponentElementReference(string theReferencedObjectId)
        {
            this.ReferencedObjectId = theReferencedObjectId;
        }
    }
}
