namespace Tekla.Structures.ObreZa.Objects
{
    
    /// <summary>
    /// This is a simple implementation of an id string that is case insensitive.
    /// </summary>
    public sealed class TepObjectId : System.IEquatable<TepObjectId>
    {
        private readonly string idString;

        /// <summary>
        /// Constructor for an object id
        /// </summary>
        /// <param name="id">The id as a string</param>
        
        public TepObjectId(string id)
        {
            this.idString = id;
        }
        /// <summary>
        /// Retrieve the inner string (if it exists)
        /// </summary>
        public static implicit operator string(TepObjectId id)
        {
            // A null id converts to an empty string rather than null.
            return id?.idString ?? string.Empty;
        }
        /// <summary>
        /// Create an object id instance based on a string
        /// </summary>
        public static implicit operator TepObjectId(string id)
        {
            return new TepObjectId(id);
        }
        /// <summary>
        /// Equals operator
        /// </summary>
        /// <param name="id1">First id</param>
        /// <param name="id2">Second id</param>
        /// <returns>bool if the two are equal or not</returns>
        public static bool operator ==(TepObjectId id1, TepObjectId id2)
        {
            if (ReferenceEquals(id1, id2))
            {
                return true;
            }

            if (id1 is null || id2 is null)
            {
                return false;
            }

            // The comparison uses current-culture case folding, so whether two ids match can
            // depend on the thread culture.
            return string.Equals(id1.idString, id2.idString, System.StringComparison.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// Not equals operator
        /// </summary>
        /// <param name="id1">First id</param>
        /// <param name="id2">Second id</param>
        /// <returns>bool if the two are equal or not</returns>
        public static bool operator !=(TepObjectId id1, TepObjectId id2)
        {
            return !(id1 == id2);
        }
        /// <summary>
        /// Overriding the equals method of object
        /// </summary>
        /// <param name="obj">The object to compare to</param>
        /// <returns>bool if the two are equal</returns>
        public override bool Equals(object obj)
        {
            if(obj is null)
            {
                return false;
            }
            if(!(obj is TepObjectId))
            {
                return false;
            }

            TepObjectId inputObj = (TepObjectId)obj;

            return string.Equals(inputObj.idString, this.idString, System.StringComparison.CurrentCultureIgnoreCase);
            
        }
        /// <summary>
        /// Compares if the two ids are equal
        /// </summary>
        /// <param name="other">Other TepObjectId of a string</param>
        /// <returns>bool if the two are equal</returns>
        public bool Equals(TepObjectId other)
        {
            if(other is null)
            {
                return false;
            }

            return string.Equals(other.idString, this.idString, System.StringComparison.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// Overriding the hashcode
        /// </summary>
        /// <returns>The string's hashcode</returns>
        public override int GetHashCode()
        {
            // A null inner string hashes to 0. Equals treats two null strings as equal, which
            // keeps the two consistent.
            if(idString == null)
            {
                return 0;
            }

            // The same comparer as Equals, so ids that Equals deems equal get the same hash.
            return System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.idString);
        }
        /// <summary>
        /// Overriding the tostring method
        /// </summary>
        /// <returns>The original string used to make this object</returns>
        public override string ToString()
        {
            // Returns the string as given, keeping its case, and null for an id built from null.
            return this.idString;
        }
    }
}
