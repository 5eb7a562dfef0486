namespace NBusiness.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// A strongly-typed resource class for looking up the strings in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("NBusiness.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>Looks up a string similar to: info</summary>
        internal static string CompilationExceptionInfoParam { get { return ResourceManager.GetString("CompilationExceptionInfoParam", Culture); } }

        /// <summary>Looks up a string similar to: The serialization info must not be null.</summary>
        internal static string CompilationExceptionInfoNullMessage { get { return ResourceManager.GetString("CompilationExceptionInfoNullMessage", Culture); } }

        /// <summary>Looks up a string similar to: Add</summary>
        internal static string ScaffoldingAdd { get { return ResourceManager.GetString("ScaffoldingAdd", Culture); } }

        /// <summary>Looks up a string similar to: Cancel</summary>
        internal static string ScaffoldingCancel { get { return ResourceManager.GetString("ScaffoldingCancel", Culture); } }

        /// <summary>Looks up a string similar to: Delete this item?</summary>
        internal static string ScaffoldingConfirmDelete { get { return ResourceManager.GetString("ScaffoldingConfirmDelete", Culture); } }

        /// <summary>Looks up a string similar to: Delete</summary>
        internal static string ScaffoldingDelete { get { return ResourceManager.GetString("ScaffoldingDelete", Culture); } }

        /// <summary>Looks up a string similar to: Edit</summary>
        internal static string ScaffoldingEdit { get { return ResourceManager.GetString("ScaffoldingEdit", Culture); } }

        /// <summary>Looks up a string similar to: Back</summary>
        internal static string ScaffoldingNavigateBack { get { return ResourceManager.GetString("ScaffoldingNavigateBack", Culture); } }

        /// <summary>Looks up a string similar to: Showing:</summary>
        internal static string ScaffoldingNavigationText { get { return ResourceManager.GetString("ScaffoldingNavigationText", Culture); } }

        /// <summary>Looks up a string similar to: There is no data to show.</summary>
        internal static string ScaffoldingNoData { get { return ResourceManager.GetString("ScaffoldingNoData", Culture); } }

        /// <summary>Looks up a string similar to: The reflection path indexes a type that is not an entity collection.</summary>
        internal static string ScaffoldingReflectionNotACollection { get { return ResourceManager.GetString("ScaffoldingReflectionNotACollection", Culture); } }

        /// <summary>Looks up a string similar to: Items of this type cannot be added.</summary>
        internal static string ScaffoldingUnableToInsertData { get { return ResourceManager.GetString("ScaffoldingUnableToInsertData", Culture); } }

        /// <summary>Looks up a string similar to: Update</summary>
        internal static string ScaffoldingUpdate { get { return ResourceManager.GetString("ScaffoldingUpdate", Culture); } }
    }
}
