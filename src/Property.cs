namespace Ellemex.MediaLibrary
{
	using System;
	using System.CodeDom.Compiler;
	using System.Data.Objects.DataClasses;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Runtime.Serialization.Formatters.Binary;
	using System.Text;

    using ImageProcessLib.Interop;	

	/// <summary>
	/// Arbitrary key-value storage.
	/// </summary>
	[DataContract(IsReference = true)]
	[Serializable]
	[EdmEntityType(NamespaceName = "Model", Name = "Property")]
	internal class Property : EntityBase
	{
		/// <summary>
		/// Key prefix and value separator.
		/// </summary>
		public const string ScopeSeparator = ":";

		#region Entity members

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private long _PKProperty;

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private string _Scope;

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private string _Key;

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private byte[] _Storage;

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		private int _StorageType;

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty(EntityKeyProperty = true, IsNullable = false)]
		[DataMember]
		public long PKProperty
		{
			get { return _PKProperty; }
			set
			{
				ReportPropertyChanging("PKProperty");
				_PKProperty = StructuralObject.SetValidValue(value);
				ReportPropertyChanged("PKProperty");
			}
		}

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public string Scope
		{
			get { return _Scope; }
			set
			{
				ReportPropertyChanging("Scope");
				_Scope = StructuralObject.SetValidValue(value, false);
				ReportPropertyChanged("Scope");
			}
		}

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public string Key
		{
			get { return _Key; }
			set
			{
				ReportPropertyChanging("Key");
				_Key = StructuralObject.SetValidValue(value, false);
				ReportPropertyChanged("Key");
			}
		}

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty]
		[DataMember]
		private byte[] Storage
		{
			get { return StructuralObject.GetValidValue(_Storage); }
			set
			{
				ReportPropertyChanging("Storage");
				_Storage = StructuralObject.SetValidValue(value, true);
				ReportPropertyChanged("Storage");
			}
		}

		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		[EdmScalarProperty(IsNullable = false)]
		[DataMember]
		public int StorageType
		{
			get { return _StorageType; }
			private set
			{
				ReportPropertyChanging("StorageType");
				_StorageType = StructuralObject.SetValidValue(value);
				ReportPropertyChanged("StorageType");
			}
		}

		#endregion

		#region Stored types code

		private enum ValueType
		{
			Null,
			Boolean,
			Char,
			Double,
			Int16,
			Int32,
			Int64,
			Single,
			UInt16,
			UInt32,
			UInt64,
			DateTime,
			String,
			Object
		}

		/// <summary>
		/// Represents value stored in the data store. The value is deserialized on demand.
		/// </summary>
		public object Value
		{
			get { return deserializedValue ?? (deserializedValue = DeserializeFromStorage()); }

			set
			{
				if(Value != value)
				{
					SerializeToStorage(value);
					deserializedValue = value;
				}
			}
		}

		private object deserializedValue;

		private object DeserializeFromStorage()
		{
			Trace.Assert(Enum.IsDefined(typeof(ValueType), StorageType));
			switch((ValueType) StorageType)
			{
				case ValueType.Null:
					Trace.Assert(
						Storage == null || Storage.Count() == 0,
						"Something is stored inside BLOB while declared as Null.");
					return null;

				case ValueType.Boolean:
					return BitConverter.ToBoolean(Storage, 0);

				case ValueType.Char:
					return BitConverter.ToChar(Storage, 0);

				case ValueType.Double:
					return BitConverter.ToDouble(Storage, 0);

				case ValueType.Int16:
					return BitConverter.ToInt16(Storage, 0);

				case ValueType.Int32:
					return BitConverter.ToInt32(Storage, 0);

				case ValueType.Int64:
					return BitConverter.ToInt64(Storage, 0);

				case ValueType.Single:
					return BitConverter.ToSingle(Storage, 0);

				case ValueType.UInt16:
					return BitConverter.ToUInt16(Storage, 0);

				case ValueType.UInt32:
					return BitConverter.ToUInt32(Storage, 0);

				case ValueType.UInt64:
					return BitConverter.ToUInt64(Storage, 0);

				case ValueType.DateTime:
					return new DateTime(BitConverter.ToInt64(Storage, 0));

				case ValueType.String:
					return Encoding.UTF8.GetString(Storage);

				default:
					Trace.Assert(
						StorageType == (int) ValueType.Object,
						"Invalid storage type found in Property table.");
					using(var stream = new MemoryStream(Storage))
					{
						var formatter = new BinaryFormatter();
						return formatter.Deserialize(stream);
					}
			}
		}

		[SuppressMessage(
			"Microsoft.Performance",
			"CA1800:DoNotCastUnnecessarily",
			Justification = "newValue type is object. Must be casted to match GetBytes(string) signature.")]
		private void SerializeToStorage(object newValue)
		{
			if(newValue == null)
			{
				StorageType = (int) ValueType.Null;
				Storage = new byte[0]; //this is unnecessary, but let's play safe.
				return;
			}

			if(newValue is Boolean)
			{
				StorageType = (int) ValueType.Boolean;
				Storage = BitConverter.GetBytes((Boolean) newValue);
				return;
			}

			if(newValue is Char)
			{
				StorageType = (int) ValueType.Char;
				Storage = BitConverter.GetBytes((Char) newValue);
				return;
			}

			if(newValue is Double)
			{
				StorageType = (int) ValueType.Double;
				Storage = BitConverter.GetBytes((Double) newValue);
				return;
			}

			if(newValue is Int16)
			{
				StorageType = (int) ValueType.Int16;
				Storage = BitConverter.GetBytes((Int16) newValue);
				return;
			}

			if(newValue is Int32)
			{
				StorageType = (int) ValueType.Int32;
				Storage = BitConverter.GetBytes((Int32) newValue);
				return;
			}

			if(newValue is Int64)
			{
				StorageType = (int) ValueType.Int64;
				Storage = BitConverter.GetBytes((Int64) newValue);
				return;
			}

			if(newValue is Single)
			{
				StorageType = (int) ValueType.Single;
				Storage = BitConverter.GetBytes((Single) newValue);
				return;
			}

			if(newValue is UInt16)
			{
				StorageType = (int) ValueType.UInt16;
				Storage = BitConverter.GetBytes((UInt16) newValue);
				return;
			}

			if(newValue is UInt32)
			{
				StorageType = (int) ValueType.UInt32;
				Storage = BitConverter.GetBytes((UInt32) newValue);
				return;
			}

			if(newValue is UInt64)
			{
				StorageType = (int) ValueType.UInt64;
				Storage = BitConverter.GetBytes((UInt64) newValue);
				return;
			}

			if(newValue is DateTime)
			{
				StorageType = (int) ValueType.DateTime;
				Storage = BitConverter.GetBytes(((DateTime) newValue).Ticks);
				return;
			}

			if(newValue is String)
			{
				StorageType = (int) ValueType.String;
				Storage = Encoding.UTF8.GetBytes((string) newValue);
				return;
			}

			StorageType = (int) ValueType.Object;
			using(var stream = new MemoryStream())
			{
				var formatter = new BinaryFormatter();
				formatter.Serialize(stream, newValue);
				stream.Position = 0;
				Storage = stream.ToArray();
			}
		}

		#endregion

		/// <summary>
		/// Helper method to create Property; use if you want to create key manually.
		/// </summary>
		[GeneratedCode("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
		public static Property CreateProperty(Int64 pKProperty, String scope, String key, int storageType)
		{
			return new Property { PKProperty = pKProperty, Scope = scope, Key = key, StorageType = storageType };
		}

		internal static bool TryGet(Entities context, string scope, string key, out Property property)
		{
            property = context.Property.Where(p => p.Scope == scope && p.Key == key).FirstOrDefault();
            return property != null;
		}

		internal static Property GetOrCreate(Entities context, string scope, string key)
		{
			Property propertyObject;
			
			if(!TryGet(context, scope, key, out propertyObject))
			{
				propertyObject = CreateProperty(0,scope, key, (int)ValueType.Null);

				context.AddToProperty(propertyObject);
				context.Save();
			}

			return propertyObject;
		}
	}
}
