using System.Data.Entity.Core.Objects.DataClasses;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("MediaLibrary")]
[assembly: AssemblyProduct("MediaLibrary")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// The entity classes carry the EF mapping attributes; this marks the assembly as holding them.
[assembly: EdmSchema]

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MediaLibrary.Tests")]
