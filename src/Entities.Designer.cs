namespace Ellemex.MediaLibrary {
    public partial class Entities : global::System.Data.Entity.Core.Objects.ObjectContext {
        #region Zusätzliche Konstruktoren
        /// <summary>
        /// Initialisiert ein neues Objekt vom Typ "Entities".  
        /// </summary>
        public Entities() 
            : base("name=Entities", "Entities") {
            OnContextCreated();
        }
        /// <summary>
        /// Initialisiert ein neues Objekt vom Typ "Entities", indem als Parameter eine EntityConnectionString verwendet wird. 
        /// </summary>
        public Entities(string connectionString) : base(connectionString, "Entities") {
            OnContextCreated();
        }
        /// <summary>
        /// Initialisiert ein neues Objekt des Typs "Entities", indem eine EntityConnection verwendet wird.
        /// </summary>
        public Entities(
            global::System.Data.Entity.Core.EntityClient.EntityConnection connection) : base(connection, "Entities") {
            OnContextCreated();
        }
        #endregion
        #region Partielle Methoden
        partial void OnContextCreated();
        #endregion
        #region ObjectSet-Eigenschaften
        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<Drive>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Drive> Drive
        {
            get
            {
                if ((_Drive == null))
                {
                    _Drive = CreateQuery<global::Ellemex.MediaLibrary.Drive>("[Drive]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _Drive;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Drive> _Drive;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<File>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.File> File
        {
            get
            {
                if ((_File == null))
                {
                    _File = CreateQuery<global::Ellemex.MediaLibrary.File>("[File]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _File;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.File> _File;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<Folder>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Folder> Folder
        {
            get
            {
                if ((_Folder == null))
                {
                    _Folder = CreateQuery<global::Ellemex.MediaLibrary.Folder>("[Folder]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _Folder;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Folder> _Folder;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<Playlist>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Playlist> Playlist
        {
            get
            {
                if ((_Playlist == null))
                {
                    _Playlist = CreateQuery<global::Ellemex.MediaLibrary.Playlist>("[Playlist]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _Playlist;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Playlist> _Playlist;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<PlaylistFile>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.PlaylistFile> PlaylistFile
        {
            get
            {
                if ((_PlaylistFile == null))
                {
                    _PlaylistFile = CreateQuery<global::Ellemex.MediaLibrary.PlaylistFile>("[PlaylistFile]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _PlaylistFile;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.PlaylistFile> _PlaylistFile;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<Slideshow>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Slideshow> Slideshow
        {
            get
            {
                if ((_Slideshow == null))
                {
                    _Slideshow = CreateQuery<global::Ellemex.MediaLibrary.Slideshow>("[Slideshow]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _Slideshow;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Slideshow> _Slideshow;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<SlideshowFile>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.SlideshowFile> SlideshowFile
        {
            get
            {
                if ((_SlideshowFile == null))
                {
                    _SlideshowFile = CreateQuery<global::Ellemex.MediaLibrary.SlideshowFile>("[SlideshowFile]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _SlideshowFile;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.SlideshowFile> _SlideshowFile;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<FileGroupedByMediaKindView>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        internal global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.FileGroupedByMediaKindView> FileGroupedByMediaKindView
        {
            get
            {
                if ((_FileGroupedByMediaKindView == null))
                {
                    _FileGroupedByMediaKindView = CreateQuery<global::Ellemex.MediaLibrary.FileGroupedByMediaKindView>("[FileGroupedByMediaKindView]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _FileGroupedByMediaKindView;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.FileGroupedByMediaKindView> _FileGroupedByMediaKindView;
        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<FolderConfiguration>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.FolderConfiguration> FolderConfiguration
        {
            get
            {
                if ((_FolderConfiguration == null))
                {
                    _FolderConfiguration = CreateQuery<global::Ellemex.MediaLibrary.FolderConfiguration>("[FolderConfiguration]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _FolderConfiguration;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.FolderConfiguration> _FolderConfiguration;

        /// <summary>
        /// Geben Sie hier den Entity-Set-Namen von ObjectQuery<Configuration>.EntitySet-Stammabfrage per Namen ein. Beispiel: context.Customer . Abrufen einer ObjectSet<Type>.EntitySet-Stammabfrage per Typ: context.GetObjectSet<Type>().
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Configuration> Configuration
        {
            get
            {
                if ((_Configuration == null))
                {
                    _Configuration = CreateQuery<global::Ellemex.MediaLibrary.Configuration>("[Configuration]", new global::System.Data.Entity.Core.Objects.ObjectParameter[0]);
                }
                return _Configuration;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private global::System.Data.Entity.Core.Objects.ObjectQuery<global::Ellemex.MediaLibrary.Configuration> _Configuration;

        #endregion

        #region AddTo-Methoden
        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetDrive. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToDrive(Drive drive) {
            base.AddObject("Drive", drive);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetFile. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToFile(File file) {
            base.AddObject("File", file);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetFolder. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToFolder(Folder folder) {
            base.AddObject("Folder", folder);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetPlaylist. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToPlaylist(Playlist playlist) {
            base.AddObject("Playlist", playlist);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetPlaylistFile. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToPlaylistFile(PlaylistFile playlistFile) {
            base.AddObject("PlaylistFile", playlistFile);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetSlideshow. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToSlideshow(Slideshow slideshow) {
            base.AddObject("Slideshow", slideshow);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetSlideshowFile. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToSlideshowFile(SlideshowFile slideshowFile) {
            base.AddObject("SlideshowFile", slideshowFile);
        }

        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetFileGroupedByMediaKindView. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        internal void AddToFileGroupedByMediaKindView(FileGroupedByMediaKindView fileGroupedByMediaKindView) {
            base.AddObject("FileGroupedByMediaKindView", fileGroupedByMediaKindView);
        }
        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetFolderConfiguration. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        internal void AddToFolderConfiguration(FolderConfiguration folderConfiguration) {
            base.AddObject("FolderConfiguration", folderConfiguration);
        }
        /// <summary>
        /// Eine Methode zum einfachen Hinzufügen von Objekten zur ObjectSetConfiguration. Verwenden Sie diese Methode, um das angegebene Objekt zur Kontext-Objektverwaltung hinzuzufügen.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToConfiguration(Configuration configuration) {
            base.AddObject("Configuration", configuration);
        }
        #endregion            
    }
}
