namespace Ellemex.MediaLibrary.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Before saving the settings to the file, switch to the designated thread if not
        /// </summary>
        public override void Save()
        {
            Ellemex.Framework.MediaLibrary.Helper.UserConfigThreadWithDispatcher.Instance.Invoke(() =>
            {
                try
                {
                    base.Save();
                }
                catch (global::System.Exception ex)
                {
                    Ellemex.Framework.MediaLibrary.Helper.MHStackTrace.Instance.Trace(ex);
                }
            });
        }

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LibraryFolder
        {
            get
            {
                return ((string)(this["LibraryFolder"]));
            }
        }
    }
}
