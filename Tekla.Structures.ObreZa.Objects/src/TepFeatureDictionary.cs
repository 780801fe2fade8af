namespace Tekla.Structures.ObreZa.Objects
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Tekla.Structures.ObreZa.CommonUtilities;

	/// <summary>
	/// Defines a collection of feature objects to be unpacked from the Tek archive
	/// </summary>
	public class TepFeatureDictionary : IEnumerable<KeyValuePair<string, TepFeature>>
	{
		/// <summary>
		/// The internal dictionary of features
		/// </summary>
		private readonly Dictionary<string, TepFeature> featureDictionary = new Dictionary<string, TepFeature>();

		/// <summary>
		/// Adds a new feature to the dictionary
		/// </summary>
		/// <param name="newFeature">The new feature.</param>
		/// <returns>Success or failure</returns>
		public bool AddFeature(TepFeature newFeature)
		{
			if (newFeature == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFeatureDictionary", "AddFeature", "newFeature"));
			}

			// Duplicate ids are refused and the first feature is kept; the message calls the id a
			// name.
			if (this.featureDictionary.ContainsKey(newFeature.ObjectId))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - the installation definition contains multiple features with the same name.");
				return false;
			}

			this.featureDictionary.Add(newFeature.ObjectId, newFeature);
			return true;
		}

		#region IEnumerable<KeyValuePair<string,Feature>> Members

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>
		/// An <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator<KeyValuePair<string, TepFeature>> GetEnumerator()
		{
			// Enumeration follows the dictionary's order, which is not guaranteed to match the
			// order in which features were added.
			return this.featureDictionary.GetEnumerator();
		}
		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>
		/// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
		/// </returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.featureDictionary.GetEnumerator();
		}
		#endregion
	}
}
