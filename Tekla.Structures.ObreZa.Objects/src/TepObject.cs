/*
 * Base for package objects; it keeps the constructor's string as a case-insensitive TepObjectId.
 */
namespace Tekla.Structures.ObreZa.Objects
{
    public class TepObject
    {
        #region Constructors

        protected TepObject(string theObjectId)
        {
            ObjectId = theObjectId;
        }

        #endregion

        #region Properties

        public TepObjectId ObjectId { get; set; }

        #endregion
    }
}
