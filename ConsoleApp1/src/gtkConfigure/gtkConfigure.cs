namespace gtkConfigure
{
    /// <summary>
    /// this is just to emulate what normally gets done by configure
    /// </summary>
    public class gtkConfigure
    {

        /// <summary>
        /// Build-time version numbers; GTK_VERSION below joins only major, minor and patch, so the
        /// build number never appears in it.
        /// </summary>
        static public int GTK_MAJOR_VERSION = 1;
        static public int GTK_MINOR_VERSION = 0;
        static public int GTK_PATCH_VERSION = 0;
        static public int GTK_BUILD_VERSION = 0;
        /// <summary>
        /// Evaluated once at type initialization, so changing a part later at run time leaves this
        /// string unchanged.
        /// </summary>
        static public string GTK_VERSION = GTK_MAJOR_VERSION + "." + GTK_MINOR_VERSION + "." + GTK_PATCH_VERSION;

        static public string GTK_DATA_ROOT = "C:/Code/CalronexGeometry3Sharp/Data";
        static public string G3_LIBRARY_PATH = "C:/Code/CalronexGeometry3SharpBin/bin";
    }
}
