using System;
using System.Linq;
using System.Data.Objects.DataClasses;
using System.Data.EntityClient;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Ellemex.MediaLibrary
{
	/// <summary>
	/// Stored as an int through StateInternal, so these numeric values are what the database holds;
	/// renumbering a member changes the meaning of rows already saved.
	/// </summary>
	public enum FaceState
	{
		Deleted = -1,									// the face is deleted
		Undefined = 0,								// the default state
		Hidden = 1,										// the face is completely hidden
		Unnamed = 2,									// the face is known, but hasn't been set a name
		Ignored = 3,									// user has deleted the name for the face
		Suggested = 4,								// faces suggested for representing a person, no confirmation by the user
		ConfirmSuggested = 5,					// the face is in suggested state, the user has requested a confirmation
		Confirmed = 6									// face is the best face representing a person and confirmed by the user
	};

	/// <summary>
	/// Flags: values must stay powers of two so several states can be combined in one field, with
	/// None meaning no bit set.
	/// </summary>
	[Flags]
	public enum FileStates
	{
		None = 0,
		FaceDetected = 1
	}
	
	/// <summary>
	/// No Metadata Documentation available.
	/// </summary>
	[EdmEntityType(NamespaceName="Model", Name="Face")]
	[Serializable()]
	[DataContract(IsReference = true)]
	public class Face : EntityBase
	{
		#region Properties

		/// <summary>
		/// Default static factory method for instances of type 'Face'
		/// </summary>
		/// <returns>New, non-persisted instance of type 'Face'</returns>
		public static Face CreateFace(long pKFace, long fKFile, long fKPerson, String guid, String location, long fKMatchingFace, Double matchingScore)
		{
			// Builds a detached entity only; it is not added to any context, so nothing is saved
			// until the caller adds it.
			return new Face
			{
				PKFace = pKFace,
				FKFile = fKFile,
				FKPerson = fKPerson,
				Guid = guid,
				Location = location,
				FKMatchingFace = fKMatchingFace,
				MatchingScore = matchingScore
			};
		}
		
		[EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
		[DataMember]
		public long PKFace
		{
			get
			{
				return this._PKFace;
			}
			set
			{
				this.ReportPropertyChanging("PKFace");
				// Every scalar setter reports changing before the write and changed after it, so
				// the ObjectContext change tracker records the old and new value; setting the
				// field directly would skip tracking and the change would not be saved.
				this._PKFace = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("PKFace");
			}
		}
		private long _PKFace;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public long FKFile
		{
			get
			{
				return this._FKFile;
			}
			set
			{
				this.ReportPropertyChanging("FKFile");
				this._FKFile = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FKFile");
			}
		}
		private long _FKFile;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public long FKPerson
		{
			get
			{
				return this._FKPerson;
			}
			set
			{
				this.ReportPropertyChanging("FKPerson");
				this._FKPerson = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FKPerson");
			}
		}
		private long _FKPerson;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public string Guid
		{
			get
			{
				return this._Guid;
			}
			set
			{
				this.ReportPropertyChanging("Guid");
				// Passing false makes a null value rejected, matching the non-nullable column.
				this._Guid = StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("Guid");
			}
		}
		private string _Guid;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public int StateInternal
		{
			get
			{
				return this._StateInternal;
			}
			// Internal setter, so code outside this library changes the state only through the
			// State property.
			internal set
			{
				this.ReportPropertyChanging("StateInternal");
				this._StateInternal = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("StateInternal");
			}
		}
		private int _StateInternal;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public string Location
		{
			get
			{
				return this._Location;
			}
			set
			{
				this.ReportPropertyChanging("Location");
				this._Location = StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("Location");
			}
		}
		private string _Location;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty]
		[DataMember]
		public Nullable<global::System.Boolean> IsManual
		{
			get
			{
				return this._IsManual;
			}
			set
			{
				this.ReportPropertyChanging("IsManual");
				this._IsManual = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("IsManual");
			}
		}
		/// <summary>
		/// Starts as false rather than null, so a new face counts as not manual unless set
		/// otherwise.
		/// </summary>
		private Nullable<global::System.Boolean> _IsManual = false;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public long FKMatchingFace
		{
			get
			{
				return this._FKMatchingFace;
			}
			set
			{
				this.ReportPropertyChanging("FKMatchingFace");
				this._FKMatchingFace = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FKMatchingFace");
			}
		}
		private long _FKMatchingFace;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public double MatchingScore
		{
			get
			{
				return this._MatchingScore;
			}
			set
			{
				this.ReportPropertyChanging("MatchingScore");
				this._MatchingScore = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("MatchingScore");
			}
		}
		private double _MatchingScore;
		
		/// <summary>
		/// Not an EDM property, so it is neither mapped nor serialized; it only casts
		/// StateInternal. A stored number outside FaceState still casts without error and yields an
		/// unnamed enum value.
		/// </summary>
		public FaceState State
		{
			get
			{
				return (FaceState) StateInternal;
			}
			
			set
			{
				StateInternal = (int) value;
			}
		}
		
		#endregion
		
		#region New Methods
		
		/// <summary>
		/// Creates a new Face (and registers the new Face in the ObjectContext)
		/// </summary>
		/// <param name="context">The ObjectContext to which the new Face should be assigned.</param>
		/// <param name="fileKey">The FKFile foreign key referencing a File object in the ObjectContext.</param>
		/// <param name="guid">Stores the Guid of the Face used to identify the Face in the library index</param>
		/// <param name="faceLocation"> Describes the Face Location in the image. It has the form "x,y,width,height". All values are in percentage.</param>
		/// <returns>The new Face.</returns>
		public static Face CreateNewFace(Entities context, long fileKey, string guid, string faceLocation)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			// Key 0 is a placeholder the store replaces on save. The person and matching face keys
			// of -1 mean none is assigned yet, and the score starts at 0.0. The state is left at
			// the int default 0, which is FaceState.Undefined.
			Face newFace = CreateFace(0, fileKey, -1, guid, faceLocation, -1, 0.0);			
			// Registering here means the face is inserted on the next save of this context.
			context.AddToFace(newFace);
			return newFace;
		}
		#endregion
		#region Query Methods
		
		/// <summary>
		/// Returns the Face with the specified primary key. Uses an compiled Linq query to get the Face.
		/// </summary>
		/// <param name="entities">ObjectContext instance.</param>
		/// <param name="primaryKey">Primary key for Face object.</param>
		/// <returns>Returns the Face, or null if none is found.</returns>
		public static Face GetFace(Entities entities, long primaryKey)
		{
			// Returns null when no face has this key.
			return FaceKeyQuery.Invoke(entities, primaryKey);
		}
		
		// Compiled Linq query for GetFace method
		private static QueryAdapter1<Entities, long, Face> FaceKeyQuery = new QueryAdapter1<Entities, long, Face>(
					(entities, key) => 
						(from item in entities.Face
										where item.PKFace==key
						select item).FirstOrDefault());
		
		
		
		/// <summary>
		/// Returns all the Faces that belong to a file with the specified file key. Uses an compiled Linq query to get the Face.
		/// </summary>
		/// <param name="entities">ObjectContext instance.</param>
		/// <param name="fileKey">Foreign key for the file object.</param>
		/// <returns>Returns Faces as an IQueryable.</returns>
		public static IQueryable<Face> GetPhotoFaces( Entities entities, long fileKey )
		{
			// The query runs only when the result is enumerated, so the context must still be open
			// at that point. A file with no faces gives an empty sequence, not null.
			return FileKeyQuery.Invoke(entities, fileKey);
		}

		// Compiled Linq query for GetPhotoFaces method
		private static QueryAdapter1< Entities, long, IQueryable< Face > > FileKeyQuery = new QueryAdapter1<Entities, long, IQueryable<Face>>(
			( entities, fileKey ) =>
			( from item in entities.Face where item.FKFile == fileKey select item ) );
		#endregion
	}
}
