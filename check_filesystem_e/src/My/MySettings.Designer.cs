#pragma warning disable 1591

namespace check_filesystem_e.My {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal sealed partial class MySettings : global::System.Configuration.ApplicationSettingsBase {
        private static global::check_filesystem_e.My.MySettings defaultInstance = ((global::check_filesystem_e.My.MySettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new global::check_filesystem_e.My.MySettings())));

        public static global::check_filesystem_e.My.MySettings Default {
            get {
                return defaultInstance;
            }
        }
    }
}

#pragma warning restore 1591
