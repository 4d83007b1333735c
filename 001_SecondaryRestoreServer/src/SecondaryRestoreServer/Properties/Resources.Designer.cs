namespace SecondaryRestoreServer.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SecondaryRestoreServer.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static byte[] boost_thread_vc90_mt_1_43 {
            get {
                object obj = ResourceManager.GetObject("boost_thread-vc90-mt-1_43", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Pool {
            get {
                object obj = ResourceManager.GetObject("Pool", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] PoolManagement {
            get {
                object obj = ResourceManager.GetObject("PoolManagement", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] PoolV5 {
            get {
                object obj = ResourceManager.GetObject("PoolV5", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] SecondaryRestoreSrv {
            get {
                object obj = ResourceManager.GetObject("SecondaryRestoreSrv", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] SecondaryRestoreSrvHelp {
            get {
                object obj = ResourceManager.GetObject("SecondaryRestoreSrvHelp", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Shared {
            get {
                object obj = ResourceManager.GetObject("Shared", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] SharedMemDBLib {
            get {
                object obj = ResourceManager.GetObject("SharedMemDBLib", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] UNCStorage {
            get {
                object obj = ResourceManager.GetObject("UNCStorage", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] VaultDB {
            get {
                object obj = ResourceManager.GetObject("VaultDB", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] vcredist_x86 {
            get {
                object obj = ResourceManager.GetObject("vcredist_x86", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] VVServer {
            get {
                object obj = ResourceManager.GetObject("VVServer", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
