namespace Ellemex.MediaLibrary
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Objects.DataClasses;
	using System.Linq;
	using System.Runtime.Serialization;

    using NMLib.CorbaInterfacesCore;

	/// <summary>
    /// Describes a meaningful group of persons/faces. A group can be used for personalised content search.
	/// </summary>
	[Serializable]
	[DataContract(IsReference = true)]
	[EdmEntityType(NamespaceName = "Model", Name = "FaceGroup")]
	public class FaceGroup : EntityBase
	{
		private static readonly QueryAdapter1<Entities, Int64, FaceGroup> FaceGroupKeyQuery =
			new QueryAdapter1<Entities, Int64, FaceGroup>(
				(entities, key) =>
					entities.FaceGroup.FirstOrDefault(item => item.PKGroup == key));

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private long _PKGroup;

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private string _GroupName;

		/// <summary>
		/// Creates a new FaceGroup instance.  The instance will be added to the given context.
		/// </summary>
		/// <param name="context">The context to add this instance to.</param>
		/// <param name="groupName">The <see cref="GroupName" /> value for this instance.</param>
		/// <returns>
		/// A new FaceGroup instance.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">If the context argument is null.</exception>
		public static FaceGroup CreateNewFaceGroup(Entities context, string groupName)
		{
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            FaceGroup faceGroup = CreateFaceGroup(0, groupName);
            context.AddToFaceGroup(faceGroup);
            return faceGroup;
		}

        /// <summary>
        /// Gets the <see cref="FaceGroup"/> based on its primary key.
        /// </summary>
        /// <param name="entities">The database entities.</param>
        /// <param name="primaryKey">The primary key.</param>
        /// <returns>The instance of <see cref="FaceGroup"/> identified by <paramref name="primaryKey"/>.</returns>
        public static FaceGroup GetFaceGroup(Entities entities, long primaryKey)
        {
            return FaceGroupKeyQuery.Invoke(entities, primaryKey);
        }

		/// <summary>
		/// Creates a new FaceGroup object with the given key and name.
		/// </summary>
		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		public static FaceGroup CreateFaceGroup(long pKGroup, string groupName)
		{
			return new FaceGroup { PKGroup = pKGroup, GroupName = groupName };
		}

		/// <summary>
		/// The primary key of the group.
		/// </summary>
		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
		[DataMember]
		public long PKGroup
		{
			get { return _PKGroup; }
			set
			{
				ReportPropertyChanging("PKGroup");
				_PKGroup = StructuralObject.SetValidValue(value);
				ReportPropertyChanged("PKGroup");
			}
		}

		/// <summary>
		/// The name of the group.
		/// </summary>
		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public string GroupName
		{
			get { return _GroupName; }
			set
			{
				ReportPropertyChanging("GroupName");
				_GroupName = StructuralObject.SetValidValue(value, false);
				ReportPropertyChanged("GroupName");
			}
		}
	}
}
