namespace Ellemex.MediaLibrary {
	using System;
	using System.Collections.Generic;
	using System.Data.Entity.Core.Objects.DataClasses;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.Serialization;
	
	/// <summary>
	/// the configuration contains key, value pairs
	/// </summary>
	
	
	[Serializable()]
	[System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
	[SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "renaming would require change to DB, so keep it for now")]
	[System.Data.Entity.Core.Objects.DataClasses.EdmEntityTypeAttribute(NamespaceName="Model", Name="Configuration")]
	public class Configuration : EntityBase {
		
		#region Static Creation
		
		/// <summary>
		/// Create a new Configuration object.
		/// </summary>
		/// <param name="pKConfiguration">Initial value of PKConfiguration.</param>
		/// <param name="key">Initial value of Key.</param>
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		public static Configuration CreateConfiguration(long pKConfiguration, string key) {
			Configuration configuration = new Configuration();
			configuration.PKConfiguration = pKConfiguration;
			configuration.Key = key;
			return configuration;
		}
		#endregion
		#region Primitive Properties
		
		[DataMemberAttribute()]
		[EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		public long PKConfiguration {
			get {
				return this._PKConfiguration;
			}
			set {
				this.ReportPropertyChanging("PKConfiguration");
				this._PKConfiguration = global::System.Data.Entity.Core.Objects.DataClasses.StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("PKConfiguration");
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private long _PKConfiguration;
		
		[DataMemberAttribute()]
		[EdmScalarPropertyAttribute(IsNullable=false)]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		public string Key {
			get {
				return this._Key;
			}
			set {
				this.ReportPropertyChanging("Key");
				this._Key = global::System.Data.Entity.Core.Objects.DataClasses.StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("Key");
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private string _Key;
		
		[DataMemberAttribute()]
		[EdmScalarPropertyAttribute()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		public string Value {
			get {
				return this._Value;
			}
			set {
				this.ReportPropertyChanging("Value");
				this._Value = global::System.Data.Entity.Core.Objects.DataClasses.StructuralObject.SetValidValue(value, true);
				this.ReportPropertyChanged("Value");
			}
		}
		
		[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private string _Value;
		
		#endregion
		#region Instance Creation
		/// <summary>
		/// Create a new Configuration object with the given key
		/// </summary>
		/// <param name="key">the configuration key</param>
		/// <returns>the new configuration entry</returns>
		public static Configuration CreateConfiguration(string key)
		{
			return CreateConfiguration(0,key);
		}
		/// <summary>
		/// Create a new Configuration object with the given key and value
		/// </summary>
		/// <param name="key">the configuration key</param>
		/// <param name="value">the configuration value</param>
		/// <returns>the new configuration entry</returns>
		public static Configuration CreateConfiguration(string key,string value)
		{
			Configuration entity = CreateConfiguration(0,key);
			entity.Value = value;
			return entity;
		}
		#endregion
		#region Keys
		/// <summary>
		/// Key name of the configuration entry that indicates if small files should be excluded
		/// </summary>
		/// <remarks>
		/// Needed to support customer migration from V8.7 to V10, because there no media file cutoff size existed.
		/// </remarks>
		public const string ExcludeSmallImageFilesKey = "Exclude.SmallImageFiles.Bool";
		
		/// <summary>
		/// indicator for small video file exclusion 
		/// </summary>
		public const string ExcludeSmallVideoFilesKey = "Exclude.SmallVideoFiles.Bool";
		
		/// <summary>
		/// indicator for small music file exclusion 
		/// </summary>
		public const string ExcludeSmallMusicFilesKey = "Exclude.SmallMusicFiles.Bool";

        /// <summary>
        /// Key for setting using Windows Libraries
        /// </summary>
        public const string IncludeWindowsLibrariesKey = "Include.WindowsLibraries.Bool";

		/// <summary>
		/// Key name of the configuration entry that indicates which database version it is
		/// </summary>
		public const string DatabaseVersionKey = "Database.Version.Version";
		#endregion
		
		#region CompiledQueries
		static QueryAdapter0<Entities, IQueryable<Configuration>> CompiledSmallFilesExclusionQuery = new
		   QueryAdapter0<Entities, IQueryable<Configuration>>(
			   (entities) => entities.Configuration.Where(
				   row => row.Key == ExcludeSmallImageFilesKey ||
				          row.Key == ExcludeSmallVideoFilesKey ||
				          row.Key == ExcludeSmallMusicFilesKey));

		static QueryAdapter1<Entities, string, IQueryable<Configuration>> CompiledSmallFileExclusionQuery = new
		   QueryAdapter1<Entities, string, IQueryable<Configuration>>(
			   (entities,key) => entities.Configuration.Where(
				   row => row.Key == key));

        internal static QueryAdapter0<Entities, IQueryable<Configuration>> CompiledUseWindowsLibrariesQuery = new
           QueryAdapter0<Entities, IQueryable<Configuration>>(
               (entities) => entities.Configuration.Where(
                   row => row.Key == IncludeWindowsLibrariesKey));                                  
		#endregion
		#region Methods

		/// <summary>
		/// returns a List of the small file exclusion entries
		/// </summary>
		/// <returns>a list of the small file exclusion configurations in the library</returns>
		public static IEnumerable<Configuration> GetEntriesForSmallFileExclusion(
			LibraryAdapter libraryAdapter)
		{
			if (libraryAdapter == null) { throw new ArgumentNullException("libraryAdapter"); }
			return
				libraryAdapter.Invoke(
					(mediaLibrary) =>
					CompiledSmallFilesExclusionQuery.Invoke(mediaLibrary.Entities).ToList());
		}
		
		/// <summary>
		/// returns a List of the small file exclusion entries
		/// </summary>
		/// <returns>a list of the small file exclusion configurations in the library</returns>
		public static IEnumerable<Configuration> GetEntriesForSmallFileExclusion(MediaLibrary mediaLibrary)
		{
			if (mediaLibrary == null) { throw new ArgumentNullException("mediaLibrary"); }
			return CompiledSmallFilesExclusionQuery.Invoke(mediaLibrary.Entities).ToList();
		}

		/// <summary>
		/// returns a List of all entries
		/// </summary>
		/// <returns>a list of all configurations in the library</returns>
		public static IEnumerable<Configuration> GetConfigurations(
			LibraryAdapter libraryAdapter)
		{
			if (libraryAdapter == null) { throw new ArgumentNullException("libraryAdapter"); }
			return
				libraryAdapter.Invoke(
					(mediaLibrary) =>
					mediaLibrary.Entities.Configuration.ToArray());
		}

		/// <summary>
		/// returns a List of all entries
		/// </summary>
		/// <returns>a list of all configurations in the library</returns>
		public static IEnumerable<Configuration> GetConfigurations(MediaLibrary mediaLibrary)
		{
			if (mediaLibrary == null) { throw new ArgumentNullException("mediaLibrary"); }
			return  mediaLibrary.Entities.Configuration.ToArray();
		}

		/// <summary>
		/// returns the entry for a specific configuration key
		/// </summary>
		/// <param name="entities">the entities to query</param>
		/// <param name="key">the configuration key</param>
		/// <returns>the configuration entry</returns>
		public static Configuration GetEntryForSmallFileExclusion(Entities entities, string key)
		{
			return CompiledSmallFileExclusionQuery.Invoke(entities,key).FirstOrDefault();
		}

        /// <summary>
        /// returns the entry for the configuration key dealing with Windows Libraries
        /// </summary>
        /// <param name="mediaLibrary">the library to query</param>
        /// <returns>the configuration entry</returns>
        public static Configuration GetEntryForIncludeWindowsLibraries(MediaLibrary mediaLibrary)
        {
            if (mediaLibrary == null) { throw new ArgumentNullException("mediaLibrary"); }
            return CompiledUseWindowsLibrariesQuery.Invoke(mediaLibrary.Entities).FirstOrDefault();
        }
		#endregion		
	}
}
