namespace Tekla.Structures.ObreZa.Objects
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Tekla.Structures.ObreZa.CommonUtilities;

	/// <summary>
	/// Defines a feature which is a collection of components
	/// </summary>
	public class TepFeature : TepObject
	{
		/// <summary>
		/// The title that will identify this feature to the user
		/// </summary>
		private readonly string title;

		/// <summary>
		/// list of components belonging to this feature
		/// </summary>
		private HashSet<TepComponentRef> componentRefs;

		/// <summary>
		/// Initializes a new instance of the <see cref="TepFeature" /> class
		/// </summary>
		/// <param name="objectId">The object ID</param>
		/// <param name="title">feature title</param>
		public TepFeature(string objectId, string title)
		  : base(objectId)
		{
			this.title = title;
		}

		/// <summary>
		/// Gets the component references
		/// </summary>
		public IList<TepComponentRef> ComponentRefs
		{
			get
			{
				// Returns a new list on every call, so changing the returned list does not alter
				// the feature; this throws if AddComponentRefs has never been called, because the
				// set is created lazily.
				return this.componentRefs.ToList();
			}
		}

		/// <summary>
		/// Gets the feature title
		/// </summary>
		public string Title
		{
			get
			{
				return this.title;
			}
		}

		/// <summary>
		/// Add new components to feature
		/// </summary>
		/// <param name="componentRefsList">The list of component references to be added</param>
		public void AddComponentRefs(IEnumerable<TepComponentRef> componentRefsList)
		{
			if (componentRefsList == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFeature", "AddComponentRefs", "componentRefsList"));
			}

			if (this.componentRefs == null)
			{
				// The set is created on first use, and duplicate references are dropped by the
				// set's equality.
				this.componentRefs = new HashSet<TepComponentRef>();                
			}

			foreach (TepComponentRef componentToAdd in componentRefsList)
			{
				this.componentRefs.Add(componentToAdd);
			}
		}

		/// <summary>
		/// Installs the files from each component in this feature
		/// </summary>
		/// <param name="unpacker">The unpacker.</param>
		/// <returns>True if all components were successfully installed.</returns>
		public bool Install(TepInstaller unpacker)
		{
			if (unpacker == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFeature", "Install", "unpacker"));
			}

			bool allComponentsInstallSuccess = true;

			// The set's order is not defined, so components may install in any order; this loop
			// throws if no references were ever added.
			foreach (TepComponentRef component in this.componentRefs)
			{
				TepComponent foundComponent;
				// A reference whose component is not found is skipped silently and does not count
				// as a failure.
				if (unpacker.InstallationDefinition.ComponentDictionary.TryGetComponent(component.ReferencedObjectId, out foundComponent))
				{
					// &= installs every component even after one fails, and the result is true only
					// if all succeed.
					allComponentsInstallSuccess &= foundComponent.Install(unpacker);
				}
			}

			return allComponentsInstallSuccess;
		}
	}
}
