using System;
using System.Data.Objects.DataClasses;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Ellemex.MediaLibrary
{
	/// <summary>
	/// No Metadata Documentation available.
	/// </summary>
	[EdmEntityType(NamespaceName="Model", Name="Person")]
	[Serializable()]
	[DataContract(IsReference = true)]
	public class Person : EntityBase
	{
		#region Properties
		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
		[DataMember]
		public long PKPerson
		{
			get
			{
				return this._PKPerson;
			}
			set
			{
				this.ReportPropertyChanging("PKPerson");
				// Key 0 set by the factory is a placeholder until the store assigns the real key
				// on save.
				this._PKPerson = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("PKPerson");
			}
		}
		private long _PKPerson;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public long FKKeyFace
		{
			get
			{
				return this._FKKeyFace;
			}
			set
			{
				this.ReportPropertyChanging("FKKeyFace");
				this._FKKeyFace = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FKKeyFace");
			}
		}
		private long _FKKeyFace;

		/// <summary>
		/// No Metadata Documentation available.
		/// </summary>
		[EdmScalarProperty(EntityKeyProperty = false, IsNullable = false)]
		[DataMember]
		public string PersonName
		{
			get
			{
				return _PersonName;
			}
			set
			{
				ReportPropertyChanging("PersonName");
				// False means a null name is rejected, so every person must carry a name.
				_PersonName = StructuralObject.SetValidValue(value, false);
				ReportPropertyChanged("PersonName");
			}
		}
		private string _PersonName;
		#endregion
		#region Factory Method

		/// <summary>
		/// Default static factory method for instances of type 'Person'
		/// </summary>
		/// <returns>New, non-persisted instance of type 'Person'</returns>
		public static Person CreatePerson(long pKPerson, long fKKeyFace, string personName)
		{
			// Builds a detached entity only; it is not added to any context.
			return new Person
			{
				PKPerson = pKPerson,
				FKKeyFace = fKKeyFace,
				PersonName = personName
			};
		}

		#endregion
		
		#region New Methods
		/// <summary>
		/// Creates a new Person and registers the new Person in the ObjectContext
		/// </summary>
		/// <param name="context">The ObjectContext to which the new Person should be assigned.</param>
		/// <param name="personName">The new name of the Person.</param>
		/// <param name="personFaceKey">The key of the Face representing the Person.</param>
		/// <returns>The new Person.</returns>
		public static Person CreateNewPerson(Entities context, string personName, long personFaceKey)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			// The key 0 is replaced on save. No check is made that personFaceKey refers to an
			// existing face.
			Person newPerson = CreatePerson( 0, personFaceKey, personName);			
			// Adding to the context makes the person part of the next save; without it the new
			// object is never persisted.
			context.AddToPerson(newPerson);
			return newPerson;
		}
		#endregion
		
		#region Query Methods
		
		/// <summary>
		/// Returns the Person with the specified primary key. Uses an compiled Linq query to get the Person.
		/// </summary>
		/// <param name="entities">ObjectContext instance.</param>
		/// <param name="primaryKey">Primary key for Person object.</param>
		/// <returns>Returns the Person, or null if none is found.</returns>
		public static Person GetPerson(Entities entities, long primaryKey)
		{
			// Returns null when no person has this key.
			return PersonKeyQuery.Invoke(entities, primaryKey);
		}
		
		// Compiled Linq query for GetPerson method
		private static QueryAdapter1<Entities, long, Person> PersonKeyQuery = new QueryAdapter1<Entities, long, Person>(
					(entities, key) => 
						(from item in entities.Person
										where item.PKPerson==key
						select item).FirstOrDefault());
		#endregion
	}
}
